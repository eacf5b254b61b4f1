/*
 * Builds a resize form that holds the original size, three linked text boxes and an aspect
 * checkbox. Edits go through Sync, which rewrites the other boxes from the original dimensions,
 * while a reentrancy flag stops those rewrites from starting further syncs. Accept checks the
 * boxes only when OK is pressed. On success it publishes the size through NewWidth and NewHeight
 * and sets DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalleRex.App.Windows
{
    public sealed class ResizeDialog : SmallDialog
    {
        private readonly TextBox _w, _h, _pct;
        private readonly CheckBox _keep;
        /// <summary>
        /// All recalculations scale from this original size rather than from the current box
        /// contents, so repeated edits don't build up rounding errors.
        /// </summary>
        private readonly int _ow, _oh;
        /// <summary>
        /// Set while Sync writes to the boxes, because each Text assignment raises TextChanged and
        /// would re-enter Sync.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Assigned only in Accept, so it stays 0 if the dialog is cancelled.
        /// </summary>
        public int NewWidth { get; private set; }
        public int NewHeight { get; private set; }

        public ResizeDialog(int width, int height) : base(Core.Localization.L.T("Skalieren"))
        {
            _ow = width; _oh = height;

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(Text(Core.Localization.L.F("Aktuell: {0} × {1} px", width, height), true, 0));

            var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition());
            _w = new TextBox { Text = width.ToString(), Margin = new Thickness(0, 3, 0, 3) };
            _h = new TextBox { Text = height.ToString(), Margin = new Thickness(0, 3, 0, 3) };
            _pct = new TextBox { Text = "100", Margin = new Thickness(0, 3, 0, 3) };
            void Row(int r, string label, TextBox box)
            {
                var l = Text(label, false, 0);
                l.Margin = new Thickness(0, 0, 10, 0); l.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(l, r); Grid.SetRow(box, r); Grid.SetColumn(box, 1);
                grid.Children.Add(l); grid.Children.Add(box);
            }
            Row(0, Core.Localization.L.T("Breite (px)"), _w);
            Row(1, Core.Localization.L.T("Höhe (px)"), _h);
            Row(2, Core.Localization.L.T("Prozent"), _pct);
            panel.Children.Add(grid);

            _keep = new CheckBox { Content = Core.Localization.L.T("Seitenverhältnis beibehalten"), IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(_keep);

            _w.TextChanged += (_, _) => Sync(_w);
            _h.TextChanged += (_, _) => Sync(_h);
            _pct.TextChanged += (_, _) => Sync(_pct);

            panel.Children.Add(ButtonRow(
                MakeButton("OK", (_, _) => Accept(), true, true, false),
                MakeButton(Core.Localization.L.T("Abbrechen"), (_, _) => DialogResult = false, false, false, true)));
            Content = panel;
            // Selecting the width text on load means typing replaces it.
            Loaded += (_, _) => { _w.Focus(); _w.SelectAll(); };
        }

        private void Sync(TextBox source)
        {
            // Ignores the TextChanged events raised by this method's own writes.
            if (_updating) return;
            _updating = true;
            try
            {
                // A percentage sets both sides whether or not the checkbox is ticked, so 800×600
                // at 50 gives 400×300. Non-numeric or non-positive text leaves the boxes
                // unchanged.
                if (source == _pct && double.TryParse(_pct.Text, out var p) && p > 0)
                {
                    // Max keeps small results at least 1: a 3 px side at 10% rounds to 0 and
                    // becomes 1.
                    _w.Text = Math.Max(1, (int)Math.Round(_ow * p / 100.0)).ToString();
                    _h.Text = Math.Max(1, (int)Math.Round(_oh * p / 100.0)).ToString();
                }
                else if (_keep.IsChecked == true)
                {
                    // Typing 400 for an 800×600 original sets the height to round(400 × 600 / 800)
                    // = 300.
                    if (source == _w && int.TryParse(_w.Text, out var w) && w > 0)
                        _h.Text = Math.Max(1, (int)Math.Round(w * (double)_oh / _ow)).ToString();
                    if (source == _h && int.TryParse(_h.Text, out var h) && h > 0)
                        _w.Text = Math.Max(1, (int)Math.Round(h * (double)_ow / _oh)).ToString();
                }
            }
            finally { _updating = false; }
        }

        private void Accept()
        {
            // Both sides must parse and lie between 1 and 30000 inclusive.
            if (int.TryParse(_w.Text, out var w) && int.TryParse(_h.Text, out var h)
                && w > 0 && w <= 30000 && h > 0 && h <= 30000)
            {
                NewWidth = w; NewHeight = h; DialogResult = true;
            }
            else MessageBox.Show(this, Core.Localization.L.T("Bitte gültige Abmessungen (1 – 30000 px) eingeben."), Core.Localization.L.T("Skalieren"));
        }
    }
}
