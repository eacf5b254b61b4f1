/*
 * Asks for one line of text: a prompt above a box that starts with a suggestion. Ask returns the
 * text on OK and null when the dialog is cancelled or closed.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRex.Core.Localization;

namespace GalleRex.App.Windows;

public sealed class InputDialog : SmallDialog
{
    private readonly TextBox _box;

    private InputDialog(string title, string prompt, string initial) : base(title)
    {
        var panel = new StackPanel { Margin = new Thickness(18), MinWidth = 380 };
        panel.Children.Add(Text(prompt));
        _box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(_box);
        panel.Children.Add(ButtonRow(
            MakeButton("OK", (_, _) => DialogResult = true, accent: true, isDefault: true),
            MakeButton(L.T("Abbrechen"), (_, _) => DialogResult = false, isCancel: true)));
        Content = panel;
        // Selecting the suggestion lets typing replace it at once.
        Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }

    public static string? Ask(Window owner, string title, string prompt, string initial)
    {
        var d = new InputDialog(title, prompt, initial) { Owner = owner };
        return d.ShowDialog() == true ? d._box.Text : null;
    }
}
