/*
 * Shows an OcrOutcome's text in an editable box below the file name, with a note that names the
 * detected language when there is one. "Alles kopieren" puts the box's current, possibly edited,
 * text on the clipboard and closes with a true result, while "Schliessen" closes without setting
 * one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalleRex.Core.Imaging;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.App.Windows;

/// <summary>Zeigt den mit der Windows-Texterkennung gelesenen Text zum Prüfen und Übernehmen. Das Ergebnis ist
/// nie automatisch richtig: die Erkennung arbeitet auf Pixeln (kleine Schrift, Hintergrundgrafik) und verwechselt
/// Zeichen — der Text bleibt deshalb immer bearbeitbar.</summary>
public sealed class OcrResultDialog : SmallDialog
{
    /// <summary>Der erkannte Text.</summary>
    internal string RecognizedText { get; }

    public OcrResultDialog(string fileName, OcrOutcome result) : base(L.T("Text erkennen"))
    {
        // Keeps the text as received; edits made in the box never change it.
        RecognizedText = result.Text;
        var panel = new StackPanel { Margin = new Thickness(18), Width = 560 };
        panel.Children.Add(new TextBlock { Text = fileName, FontWeight = FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        // Die erkannte Sprache wird genannt, sofern sie bekannt ist.
        panel.Children.Add(Text(result.Language is { } lang
                ? L.F("Erkannt mit der Windows-Texterkennung ({0}). Bitte prüfen – Erkennungsfehler sind möglich.", lang)
                : L.T("Erkannt mit der Windows-Texterkennung. Bitte prüfen – Erkennungsfehler sind möglich."),
            small: true, top: 4));

        var box = new TextBox
        {
            Text = result.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            IsReadOnly = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 280,
            Margin = new Thickness(0, 10, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Top,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI")
        };
        panel.Children.Add(box);

        // An empty result adds a note below the still-visible empty box.
        if (result.Text.Length == 0)
            panel.Children.Add(Text(L.T("Im Bild wurde kein Text gefunden."), top: 6));

        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Alles kopieren"), (_, _) =>
            {
                // Empty text leaves the clipboard untouched, yet the dialog still closes with
                // true.
                if (box.Text.Length > 0) System.Windows.Clipboard.SetText(box.Text);
                DialogResult = true;
            }, accent: true, isDefault: true),
            MakeButton(L.T("Schliessen"), (_, _) => Close(), isCancel: true)));

        Content = panel;
        // Focus moves once the window has loaded, so typing goes straight into the text.
        Loaded += (_, _) => box.Focus();
    }
}
