/*
 * Asks what to do when a file about to be written already exists: replace it, write beside it
 * under a free name, leave this file out or stop. With several files to write, a checkbox lets
 * the answer stand for the remaining conflicts too. Closing the window counts as Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRex.Core.Files;
using GalleRex.Core.Localization;

namespace GalleRex.App.Windows;

/// <summary>The answer to a file conflict; ApplyToAll reuses it for the later conflicts.</summary>
public sealed record ConflictDecision(ConflictChoice Choice, bool ApplyToAll = false);

public sealed class ConflictDialog : SmallDialog
{
    private ConflictChoice _choice = ConflictChoice.Cancel;
    private readonly CheckBox? _all;

    private ConflictDialog(string source, string target, bool multiple, bool suggestVariant) : base(L.T("Datei existiert bereits"))
    {
        var panel = new StackPanel { Margin = new Thickness(18), MinWidth = 420 };
        panel.Children.Add(Text(L.F("«{0}» gibt es bereits in «{1}».", Path.GetFileName(target), Path.GetDirectoryName(target) ?? "")));
        panel.Children.Add(Text(L.F("Quelle: {0}", source), small: true, top: 6));
        if (multiple)
        {
            _all = new CheckBox { Content = L.T("Für alle weiteren Konflikte übernehmen"), Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(_all);
        }
        // The variant names the free name Rename would write, e.g. "bild (2).jpg".
        string rename = suggestVariant
            ? L.F("Als «{0}» speichern", Path.GetFileName(FileNaming.UniquePath(target)))
            : L.T("Umbenennen");
        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Ersetzen"), (_, _) => Choose(ConflictChoice.Overwrite)),
            MakeButton(rename, (_, _) => Choose(ConflictChoice.Rename), accent: true, isDefault: true),
            MakeButton(L.T("Überspringen"), (_, _) => Choose(ConflictChoice.Skip)),
            MakeButton(L.T("Abbrechen"), (_, _) => Choose(ConflictChoice.Cancel), isCancel: true)));
        Content = panel;
    }

    private void Choose(ConflictChoice choice)
    {
        _choice = choice;
        DialogResult = true;
    }

    public static ConflictDecision Ask(Window owner, string source, string target, bool multiple, bool suggestVariant)
    {
        var d = new ConflictDialog(source, target, multiple, suggestVariant) { Owner = owner };
        d.ShowDialog();
        return new ConflictDecision(d._choice, d._all?.IsChecked == true);
    }
}
