/*
 * The drawing half of CrosshairWindow: one horizontal and one vertical line across the window
 * through the middle of the cursor pixel, the physical cursor position turned into DIPs of this
 * window, which covers the virtual screen.
 */
using System.Windows;
using System.Windows.Media;

namespace GalleRex.App.Capture;

public sealed partial class CrosshairWindow
{
    private void Render(DrawingContext dc)
    {
        double s = WindowHelper.Scale(this);
        double x = (_pos.X - _virt.X + 0.5) / s, y = (_pos.Y - _virt.Y + 0.5) / s;
        double w = _virt.Width / s, h = _virt.Height / s;
        dc.DrawLine(LinePen, new Point(x, 0), new Point(x, h));
        dc.DrawLine(LinePen, new Point(0, y), new Point(w, y));
    }
}
