/*
 * Shows a modal, multi-line text prompt and returns what the user typed. Ask builds the dialog
 * over the owner window and reads the box only when the dialog closed with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalleRex.App.Windows;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>
/// Text-Eingabe für Textmarker/Stickynote — so breit wie nötig, damit auch längere Texte
/// am Stück erkennbar sind (kein enges Eingabefeld mehr). Mehrzeilig; „übernehmen“ mit Strg+Enter.
/// </summary>
public sealed class TextInputDialog : SmallDialog
{
    private readonly TextBox _box;

    private TextInputDialog(string initial) : base(L.T("Text"))
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Text(L.T("Text (Enter = neue Zeile, Strg+Enter = übernehmen):"), top: 0));
        _box = new TextBox
        {
            Text = initial,
            AcceptsReturn = true,
            MinWidth = 380,
            MinHeight = 90,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // PreviewKeyDown runs before the TextBox inserts a newline for Enter, so Ctrl+Enter
        // confirms instead of adding a line. The exact modifier match means Ctrl+Shift+Enter still
        // inserts a newline.
        _box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                DialogResult = true;
                e.Handled = true;
            }
        };
        panel.Children.Add(_box);
        panel.Children.Add(ButtonRow(MakeButton("OK", (_, _) => DialogResult = true, isDefault: true), MakeButton(L.T("Abbrechen"), (_, _) => DialogResult = false, isCancel: true)));
        Content = panel;
        // Focusing and selecting on Loaded lets typing replace the initial text at once.
        Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }

    /// <summary>
    /// Returns null on Cancel, Escape or closing the window. A box the user emptied returns an
    /// empty string, not null.
    /// </summary>
    public static string? Ask(Window owner, string initial)
    {
        var d = new TextInputDialog(initial) { Owner = owner };
        return d.ShowDialog() == true ? d._box.Text : null;
    }
}
