/*
 * The zoom-and-pan view of one bitmap, used by the viewer, the editors, the export and compare
 * windows. It draws the Source into ImageRect in OnRender; the view is the scale (screen units
 * per image pixel) and the screen position of the image's top-left corner. Image coordinates are
 * logical pixels: LogicalPixelSize, when set, stands for the full picture while a smaller stand-in
 * (a thumbnail or a preview) is shown, so zoom and positions keep referring to the original.
 * Zoom counts device pixels per image pixel (100 % = actual pixels), Scale the same in WPF units.
 * The wheel zooms about the pointer, a drag pans, and a fitted view fits again on every resize.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalleRex.App.Controls;

public class ZoomImage : FrameworkElement
{
    public sealed record ViewState(double Zoom, double CenterX, double CenterY, bool IsFit);

    private const double MinZoom = 0.01, MaxZoom = 64;
    private BitmapSource? _source;
    private Size? _logical;
    private double _scale = 1;
    /// <summary>Screen position of the image's top-left corner.</summary>
    private Point _offset;
    private bool _keepView;
    private Point? _panFrom;

    public ZoomImage()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
    }

    public event EventHandler? ViewChanged;

    public BitmapSource? Source
    {
        get => _source;
        set
        {
            _source = value;
            // One-shot: a kept view survives exactly this exchange, any other source is fitted.
            bool keep = _keepView;
            _keepView = false;
            if (keep && !IsFit) Clamp();
            else FitCore();
            Changed();
        }
    }

    /// <summary>The size the image stands for, when the Source is a smaller stand-in; null = the
    /// Source's own pixels.</summary>
    public Size? LogicalPixelSize { get => _logical; set => _logical = value; }

    /// <summary>Image size in logical pixels.</summary>
    public Size PixelSize => _logical
        ?? (_source is null ? new Size(0, 0) : new Size(_source.PixelWidth, _source.PixelHeight));

    /// <summary>Device pixels per image pixel; 1 = 100 %.</summary>
    public double Zoom => _scale * DpiScale;

    /// <summary>Screen units (WPF) per image pixel.</summary>
    public double Scale => _scale;

    public bool IsFit { get; private set; } = true;

    /// <summary>Where the image lies on screen.</summary>
    public Rect ImageRect => new(_offset.X, _offset.Y, PixelSize.Width * _scale, PixelSize.Height * _scale);

    /// <summary>Whether a left-button drag pans (a middle-button drag always does).</summary>
    public bool PanWithLeftButton { get; set; } = true;

    private double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    public void Fit()
    {
        FitCore();
        Changed();
    }

    public void ActualSize() => SetScale(1 / DpiScale, Centre);

    public void ToggleFitActual()
    {
        if (IsFit) ActualSize(); else Fit();
    }

    public void ZoomBy(double factor) => ZoomBy(factor, Centre);

    /// <summary>Zooms keeping the image point under the given screen point in place.</summary>
    public void ZoomBy(double factor, Point at) => SetScale(_scale * factor, at);

    public void PanBy(double dx, double dy)
    {
        var before = _offset;
        _offset = new Point(_offset.X + dx, _offset.Y + dy);
        Clamp();
        // An image that fits whole does not move, and stays fitted.
        if (_offset == before) return;
        IsFit = false;
        Changed();
    }

    /// <summary>Moves the view a tenth of its size in the given direction (1, 0 shows more of the
    /// right side).</summary>
    public void PanStep(int x, int y) => PanBy(-x * ActualWidth / 10, -y * ActualHeight / 10);

    /// <summary>The next Source keeps the current zoom and position instead of being fitted.</summary>
    public void KeepViewForNextSource() => _keepView = true;

    public Point ScreenToImage(Point p) => new((p.X - _offset.X) / _scale, (p.Y - _offset.Y) / _scale);

    public Point ImageToScreen(Point p) => new(_offset.X + p.X * _scale, _offset.Y + p.Y * _scale);

    /// <summary>Zoom and the image point at the view's centre, as fractions of the image size.</summary>
    public ViewState GetViewState()
    {
        var c = ScreenToImage(Centre);
        var size = PixelSize;
        return new ViewState(Zoom, size.Width > 0 ? c.X / size.Width : 0.5, size.Height > 0 ? c.Y / size.Height : 0.5, IsFit);
    }

    public void ApplyViewState(ViewState state)
    {
        if (state.IsFit) { Fit(); return; }
        _scale = Math.Clamp(state.Zoom, MinZoom, MaxZoom) / DpiScale;
        var size = PixelSize;
        _offset = new Point(ActualWidth / 2 - state.CenterX * size.Width * _scale,
            ActualHeight / 2 - state.CenterY * size.Height * _scale);
        IsFit = false;
        Clamp();
        Changed();
    }

    private Point Centre => new(ActualWidth / 2, ActualHeight / 2);

    private void SetScale(double scale, Point at)
    {
        if (_source is null) return;
        var image = ScreenToImage(at);
        _scale = Math.Clamp(scale * DpiScale, MinZoom, MaxZoom) / DpiScale;
        _offset = new Point(at.X - image.X * _scale, at.Y - image.Y * _scale);
        IsFit = false;
        Clamp();
        Changed();
    }

    /// <summary>The whole image in view, never enlarged beyond actual pixels.</summary>
    private void FitCore()
    {
        IsFit = true;
        var size = PixelSize;
        if (size.Width <= 0 || size.Height <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
        _scale = Math.Min(1 / DpiScale, Math.Min(ActualWidth / size.Width, ActualHeight / size.Height));
        Clamp();
    }

    /// <summary>A smaller image is centred; a larger one leaves no empty gap at its edges.</summary>
    private void Clamp()
    {
        var r = ImageRect;
        double x = r.Width <= ActualWidth ? (ActualWidth - r.Width) / 2 : Math.Clamp(r.X, ActualWidth - r.Width, 0);
        double y = r.Height <= ActualHeight ? (ActualHeight - r.Height) / 2 : Math.Clamp(r.Y, ActualHeight - r.Height, 0);
        _offset = new Point(x, y);
    }

    private void Changed()
    {
        // Enlarged pixels stay sharp squares; reduced ones are filtered.
        RenderOptions.SetBitmapScalingMode(this, Zoom > 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        InvalidateVisual();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the empty area hit-testable for the wheel and drags.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_source is not null) dc.DrawImage(_source, ImageRect);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (IsFit) FitCore(); else Clamp();
        Changed();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch (120) zooms by 1.2 about the pointer.
        ZoomBy(Math.Pow(1.2, e.Delta / 120.0), e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && PanWithLeftButton))
        {
            Focus();
            _panFrom = e.GetPosition(this);
            CaptureMouse();
            Cursor = Cursors.SizeAll;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_panFrom is not { } from || !IsMouseCaptured) return;
        var p = e.GetPosition(this);
        PanBy(p.X - from.X, p.Y - from.Y);
        _panFrom = p;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_panFrom is null) return;
        _panFrom = null;
        Cursor = null;
        ReleaseMouseCapture();
    }
}
