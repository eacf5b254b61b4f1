/*
 * Shows one image at a time from a list of library items in a full-screen window, and maps
 * keyboard, mouse-button and click-zone input to paging, zoom, slideshow, two-page spreads, page
 * or frame stepping and library edits. Show is the central path: it claims a new value of
 * _request, shows the cached thumbnail where it can, awaits the full preview, may compose a
 * spread, then starts animation and page detection and preloads neighbours. Every async
 * continuation compares its captured value with _request and drops stale results. The slideshow
 * walks a separate _order list, which Go consults before plain index arithmetic. The info panel
 * has its own counter and shares the cached EXIF pair _exif/_exifPath with the slideshow caption.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalleRex.App.Controls;
using GalleRex.App.Models;
using GalleRex.App.Services;
using GalleRex.Core.Files;
using GalleRex.Core.Localization;
using GalleRex.Core.Imaging;
using GalleRex.Core.Imaging.Metadata;
using SkiaSharp;

namespace GalleRex.App.Windows;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// This is the list reference the caller passed in, not a copy. OfferFolderAsync refills it in
    /// place and DeleteCurrent removes from it, so the caller's list changes as well.
    /// </summary>
    private readonly List<ImageItem> _items;
    private readonly MainWindow? _main;
    /// <summary>
    /// Index into _items of the shown image; in a spread it is the first of the pair in list order.
    /// </summary>
    private int _index;
    /// <summary>
    /// Generation counter raised by every Show and ShowPage. Async work captures it and discards
    /// its result once the counter has moved on, so a slow load for an earlier image never replaces
    /// a newer one.
    /// </summary>
    private int _request;
    /// <summary>
    /// Separate generation for UpdateInfoPanel, so stale histogram or EXIF results are dropped
    /// without touching image loading.
    /// </summary>
    private int _infoRequest;
    private readonly AnimationPlayer _anim;
    /// <summary>
    /// While true, the hide timer leaves the chrome on screen; ToggleInfoPanel sets it while the
    /// panel is open.
    /// </summary>
    private bool _infoPinned;
    private bool _slideshow;
    private bool _slidePaused;
    /// <summary>
    /// Slideshow play order as indices into _items, or null outside a slideshow; while set, Go
    /// steps through it instead of the list.
    /// </summary>
    private List<int>? _order;
    /// <summary>
    /// Position inside _order, not an index into _items.
    /// </summary>
    private int _orderPos;
    /// <summary>
    /// Extra status for the right side of the info bar. It survives image changes and is cleared
    /// only by StopSlideshow or a PNG save.
    /// </summary>
    private string? _slideStatus;
    /// <summary>
    /// Belongs to the file in _exifPath; the two are only meaningful together.
    /// </summary>
    private ExifInfo? _exif;
    /// <summary>
    /// Non-null switches on comic mode: the text appears in the info bar, spread and right-to-left
    /// come from and go to the comic settings, folder continuation is off, and editing keys are
    /// refused.
    /// </summary>
    private readonly string? _comic;
    private bool _spread;
    private bool _rtl;
    /// <summary>
    /// Zero-based page of a multi-page file; reset to 0 by every Show.
    /// </summary>
    private int _page;
    /// <summary>
    /// Direction (+1 or −1) and sibling folder offered after the first step past an end; a second
    /// step in the same direction opens that folder.
    /// </summary>
    private (int, string)? _pendingFolder;
    /// <summary>
    /// Blocks re-entry while MainWindow is loading a new folder.
    /// </summary>
    private bool _changingFolder;
    /// <summary>
    /// Built on the first toggle and then only shown or hidden.
    /// </summary>
    private Border? _loupe;
    private ImageBrush? _loupeBrush;
    private const double LoupeSize = 280d;
    /// <summary>
    /// The magnification is relative to the current view scale. At View.Scale 0.5 the loupe covers
    /// 280 / (0.5 × 3) ≈ 187 image pixels.
    /// </summary>
    private const double LoupeFactor = 3d;
    /// <summary>
    /// Hides the chrome 2.5 s after the last mouse move or handled key.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>
    /// One-shot: its tick stops it, and Show starts it again only once the next image is on screen,
    /// so a slow load lengthens the interval instead of skipping images.
    /// </summary>
    private readonly DispatcherTimer _slideTimer = new();
    /// <summary>
    /// How many files the current view combines: 1, or 2 in a spread.
    /// </summary>
    private int _shown = 1;
    /// <summary>
    /// Pages of the current file; stays 1 until DetectPagesAsync finds more.
    /// </summary>
    private int _pageCount = 1;

    /// <summary>
    /// Null when the list is empty, since index 0 is then out of range.
    /// </summary>
    public string? CurrentPath => _index >= 0 && _index < _items.Count ? _items[_index].Path : null;

    /// <summary>
    /// Read-only state and thin wrappers for tests, so they can check state and drive spread and
    /// page changes without key events.
    /// </summary>
    internal bool IsSlideshowRunning => _slideshow && !_slidePaused;
    internal bool IsInfoPanelVisible => InfoPanel.Visibility == Visibility.Visible;
    internal bool IsAnimating => _anim.IsActive;
    internal int ShownPages => _shown;
    internal int PageCount => _pageCount;
    internal int CurrentPage => _page;
    internal void ToggleSpreadForTest() => ToggleSpread();
    internal void ShowPageForTest(int page) => ShowPage(page);

    public ViewerWindow(List<ImageItem> items, int index, MainWindow? main,
        bool slideshow = false, string? comic = null)
    {
        // Must run before anything below touches named elements such as View.
        InitializeComponent();
        _comic = comic;
        // Comic mode starts from the stored reading settings; otherwise spread and right-to-left
        // start off.
        if (comic != null) { _spread = App.Settings.Comic.Spread; _rtl = App.Settings.Comic.Rtl; }
        ThemeService.ForceDark(this);
        _items = items;
        // With an empty list this yields 0, and Show then only shows a message.
        _index = Math.Clamp(index, 0, Math.Max(0, items.Count - 1));
        _main = main;
        _anim = new AnimationPlayer(View);
        // Starting, pausing or stepping an animation changes the frame count and status in the
        // info bar.
        _anim.StateChanged += (_, _) => UpdateInfo();
        View.ViewChanged += (_, _) => UpdateZoomText();
        // One-shot hide that honours the pinned info panel.
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); if (!_infoPinned) SetChrome(false); };
        _slideTimer.Tick += (_, _) => { _slideTimer.Stop(); SlideNext(); };
        MouseMove += (_, _) => ShowChromeBriefly();
        PreviewKeyDown += OnKey;
        // The mouse back and forward buttons step in list order and ignore right-to-left reading.
        MouseDown += (_, e) =>
        {
            // Maustasten 1/2 (Zurück/Vor): in vielen Mausprogrammen eingebaut.
            if (e.ChangedButton == MouseButton.XButton1) { Go(-1); e.Handled = true; }
            else if (e.ChangedButton == MouseButton.XButton2) { Go(1); e.Handled = true; }
        };
        // Releases the animation player and stops both timers so no tick reaches the closed
        // window.
        Closed += (_, _) => { _anim.Dispose(); _slideTimer.Stop(); _hideTimer.Stop(); };
        Loaded += (_, _) =>
        {
            // The first display waits for Loaded; a requested slideshow picks its first image
            // through StartSlideshow.
            if (slideshow) StartSlideshow(); else Show(_index);
            View.Focus();
            ShowChromeBriefly();
        };
    }

    /// <summary>Einblenden von Fenstertitel/Statusleiste; die Oberfläche gehört dem Bild.</summary>
    private void SetChrome(bool visible)
    {
        // The help hint stays hidden during a slideshow. The click zones only fade to opacity 0,
        // so they stay clickable while hidden.
        var v = visible ? Visibility.Visible : Visibility.Collapsed;
        InfoBar.Visibility = v;
        HelpBar.Visibility = visible && !_slideshow ? Visibility.Visible : Visibility.Collapsed;
        PrevZone.Opacity = NextZone.Opacity = visible ? 1 : 0;
        Cursor = visible ? null : Cursors.None;
    }

    /// <summary>
    /// Restarting the timer gives every call the full 2.5 s.
    /// </summary>
    private void ShowChromeBriefly()
    {
        SetChrome(true);
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    /// <summary>
    /// async void: callers never await it, so overlapping calls are sorted out only through
    /// _request.
    /// </summary>
    private async void Show(int index)
    {
        if (_items.Count == 0) { Message.Text = L.T("Keine Bilder"); return; }
        // Weiterblättern greift nur beim nochmaligen Drücken am Ende – jedes normale Wechseln des Bildes
        // (Klick, Scrollen, Tastatur) verwirft ein angebotenes Ziel, sonst öffnet die nächste Rückfrage
        // den alten Ordner.
        _pendingFolder = null;
        // Claimed before the first await, so any earlier load still in flight becomes stale.
        _index = Math.Clamp(index, 0, _items.Count - 1);
        var item = _items[_index];
        int req = ++_request;
        // Stops the previous image's animation and slide timer; the timer is started again at the
        // end.
        _anim.Stop();
        _slideTimer.Stop();
        Message.Text = "";
        // Page and spread state start over before the info line reads them; page detection or the
        // spread branch may raise them later.
        _page = 0;
        _pageCount = 1;
        _shown = 1;
        UpdateInfo();
        UpdateCaption();

        // Erst die vorhandene Miniatur skaliert zeigen, dann das Bild in voller Auflösung nachladen.
        // In der Diashow und bei Doppelseiten direkt voll laden.
        if (!_slideshow && !_spread && item.State == ThumbState.Loaded && item.Thumbnail is not null && item.PixelWidth > 0)
        {
            // The thumbnail carries the original's logical size, so zoom percentage and fitting
            // already refer to the full image.
            View.LogicalPixelSize = new Size(item.PixelWidth, item.PixelHeight);
            View.Source = item.Thumbnail;
            View.Fit();
        }
        else if (!_slideshow && !_spread)
        {
            // Without a thumbnail the view is emptied rather than leaving the previous image under
            // the new caption. In a slideshow or spread the old image stays until the new one
            // replaces it.
            View.LogicalPixelSize = null;
            View.Source = null;
        }

        try
        {
            // Loads the full-resolution preview; any failure lands in the catch below.
            var full = await App.Previews.GetAsync(item.Path);
            // Another Show or ShowPage started meanwhile, so this result is dropped.
            if (req != _request) return;
            // A pair forms only after the first image (index 0 always stands alone), when a
            // following image exists and both are portrait or square. With _index 3 and images 3
            // and 4 both portrait, 3–4 appear together; if 4 is landscape, 3 shows alone.
            if (_spread && !_slideshow && _index > 0 && _index + 1 < _items.Count && full.PixelWidth <= full.PixelHeight)
            {
                // The second load needs its own stale check, as a newer request may arrive during
                // it.
                var second = await App.Previews.GetAsync(_items[_index + 1].Path);
                if (req != _request) return;
                if (second.PixelWidth <= second.PixelHeight)
                {
                    // Right-to-left reading puts the following image on the left half.
                    full = ComposeSpread(_rtl ? second : full, _rtl ? full : second);
                    _shown = 2;
                }
            }
            // Diashow wechselt jedes Bild; Ansicht/Ausschnitt bleibt nur bei manuell geblätterten Bildern
            // sinnvoll.
            if (!_slideshow) View.KeepViewForNextSource();
            // Clearing the logical size makes zoom count real pixels of the full bitmap.
            View.LogicalPixelSize = null;   // volle Auflösung: Zoom in echten Pixeln
            View.Source = full;
            // Ohne bekannte Pixelangabe die Zoomstufe neu bestimmen.
            if (_slideshow) View.Fit();
            else if (item.PixelWidth == 0) View.Fit();
            // Der weiche Übergang «Aufblenden» im Diabetrieb.
            if (_slideshow && App.Settings.Slideshow.Fade)
                View.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase()
                });
            // A composed spread has neither page's size, so it is always refitted; animation and
            // page detection only apply to single files.
            if (_shown == 2)
            {
                View.Fit();
            }
            else
            {
                _anim.Start(item.Path);
                // Not awaited; it checks the generation itself before changing page state.
                DetectPagesAsync(item.Path, req);
            }
        }
        catch (Exception ex)
        {
            // A failure of a superseded load must not blank the newer image.
            if (req != _request) return;
            View.Source = null;
            View.LogicalPixelSize = null;
            // The file name and the exception text go to the centred message.
            Message.Text = L.F("{0}\n\nBild kann nicht angezeigt werden:\n{1}", item.Name, ex.Message);
        }
        // Runs again now that the full bitmap is in place, so the dimensions come from it instead
        // of from the list.
        UpdateInfo();
        // Recomputes histogram and details for the new image; does nothing while the panel is
        // hidden.
        UpdateInfoPanel();
        // The caption first shows only the name; the capture time arrives after the EXIF read.
        if (_slideshow && ShowCaptionExif) UpdateCaptionExifAsync(item.Path, req);
        // The timer runs only after loading finished or failed, and not while paused.
        if (IsSlideshowRunning) _slideTimer.Start();

        // Vorladen: in der Diashow das nächste Bild der Reihenfolge, sonst die Nachbarn.
        var targets = new List<string>();
        // In a slideshow only the next image of the order is preloaded, wrapping around. With 5
        // entries at position 4 it preloads the image at _order[0].
        if (_order is not null && _order.Count > 1)
            targets.Add(_items[_order[(_orderPos + 1) % _order.Count]].Path);
        else if (_spread)
        {
            // Spreads preload two images after the shown pair and two before. With _index 3 and
            // _shown 2 these are 5 and 6, then 1 and 2.
            for (int k = _index + _shown; k < Math.Min(_items.Count, _index + _shown + 2); k++) targets.Add(_items[k].Path);
            for (int k = Math.Max(0, _index - 2); k < _index; k++) targets.Add(_items[k].Path);
        }
        else
        {
            if (_index + 1 < _items.Count) targets.Add(_items[_index + 1].Path);
            if (_index - 1 >= 0) targets.Add(_items[_index - 1].Path);
        }
        // Hands the paths to the preview service in the order next-then-previous.
        App.Previews.Preload(targets);
    }

    /// <summary>
    /// Rebuilds the info bar from the item and the current view, page, spread, slideshow and
    /// animation state.
    /// </summary>
    private void UpdateInfo()
    {
        if (_items.Count == 0) return;
        var item = _items[_index];
        // Die Übersicht zeigt die Darstellung, nicht das Original. Solange die Miniatur steht oder eine
        // Animation läuft, gilt die Angabe der Liste.
        var dimText = View.Source is not null && !View.LogicalPixelSize.HasValue && !_anim.IsActive
            ? $"{View.Source.PixelWidth} × {View.Source.PixelHeight}"
            : item.Dimensions;
        // A spread shows a range such as "4–5"; the name of the second image comes from
        // _items[_index + 1].
        var counter = _shown == 2 ? $"{_index + 1}–{_index + 2}" : $"{_index + 1}";
        InfoText.Text = _shown == 2
            ? $"{counter} / {_items.Count}    {item.Name}    {_items[_index + 1].Name}"
            : $"{counter} / {_items.Count}    {item.Name}    {dimText}    {item.FileSizeText}";
        // Right-side entries are joined with wide gaps and replace any temporary message there.
        var extras = new List<string>();
        if (_comic != null) extras.Add(_comic);
        // Pages are shown one-based.
        if (_pageCount > 1) extras.Add(L.F("Seite {0} von {1}", _page + 1, _pageCount));
        if (_spread) extras.Add(_rtl ? L.T("Doppelseite ←") : L.T("Doppelseite"));
        else if (_rtl) extras.Add(L.T("Rechts nach links"));
        if (_slideStatus is not null) extras.Add(_slideStatus);
        // Shows the frame count and whether the animation is paused.
        if (_anim.IsActive) extras.Add(_anim.IsPaused
            ? L.F("Animation angehalten ({0} Bilder)", _anim.FrameCount)
            : L.F("▶ Animation ({0} Bilder)", _anim.FrameCount));
        if (item.Label != ColorLabel.None) extras.Add("● " + LibraryActions.LabelName(item.Label));
        if (item.Marked) extras.Add("⚑");
        if (item.Rating > 0) extras.Add(item.Stars);   // leere Sterne erscheinen gar nicht
        InfoRight.Text = string.Join("   ", extras);
        UpdateZoomText();
    }

    /// <summary>
    /// Empty without an image; a fitted view gets the prefix, and Zoom 1.0 reads "100 %".
    /// </summary>
    private void UpdateZoomText()
    {
        ZoomText.Text = View.Source is null ? ""
            : (View.IsFit ? L.T("Eingepasst ") : "") + $"{View.Zoom * 100:0} %";
    }

    /// <summary>
    /// Steps through the slideshow order if one exists, otherwise through the list, honouring
    /// spreads and folder continuation.
    /// </summary>
    private void Go(int delta)
    {
        if (_items.Count == 0) return;
        // During a slideshow positions in _order move, not list indices.
        if (_order is not null)
        {
            int next = _orderPos + delta;
            if (next < 0 || next >= _order.Count)
            {
                // Without looping, stepping past either end is ignored.
                if (!App.Settings.Slideshow.Loop) return;
                // The double modulo keeps the result positive. With 5 entries, −1 becomes ((−1 %
                // 5) + 5) % 5 = 4 and 5 becomes 0.
                next = ((next % _order.Count) + _order.Count) % _order.Count;
            }
            _orderPos = next;
            Show(_order[next]);
            return;
        }

        // «Doppelseite»: ein Schritt überspringt ein ganzes Bildpaar.
        int target;
        // Forward moves past everything shown. Backward moves one image if that reaches the start
        // or if either of the two previous images is landscape and so cannot pair; otherwise two.
        // With _index 5 and images 3 and 4 portrait the target is 3; if 4 is landscape it is 4.
        if (!_spread) target = _index + delta;
        else if (delta > 0) target = _index + _shown;
        else target = _index - 1 <= 0 || IsWide(_index - 1) || IsWide(_index - 2) ? _index - 1 : _index - 2;
        // Durchblättern soll weiterwandern, wie der Durchsucher es versprach: erst das letzte/erste Bild
        // zeigen, beim nächsten Schritt zum Nachbarordner. Comic-Seiten hängen an ihrer Datei und stehen
        // für sich.
        if ((target >= _items.Count || target < 0) && _comic == null
            && _main != null && App.Settings.ContinueToNextFolder)
        {
            // The current image stays; the two-step folder offer takes over.
            OfferFolderAsync(delta > 0 ? 1 : -1);
            return;
        }
        // At an end without continuation the target equals _index, nothing is shown, and a pending
        // folder offer is kept.
        target = Math.Clamp(target, 0, _items.Count - 1);
        if (target != _index) Show(target);
    }

    /// <summary>
    /// Exposes only the offered folder path, for tests.
    /// </summary>
    internal string? PendingFolder => _pendingFolder?.Item2;

    /// <summary>
    /// The first call looks up a sibling folder and shows it as an offer; a second call in the same
    /// direction opens it.
    /// </summary>
    private async Task OfferFolderAsync(int dir)
    {
        // Ignored while a folder change is running or no image is shown.
        if (_changingFolder || CurrentPath is not string current) return;
        string? folder = Path.GetDirectoryName(current);
        if (folder is null) return;
        string? sibling;
        // An offer in the other direction does not match and is replaced by a fresh lookup below.
        if (_pendingFolder is { Item1: var pendingDir, Item2: var pendingFolder } && pendingDir == dir)
        {
            _changingFolder = true;
            try
            {
                // MainWindow loads the folder; its view list is then copied into this window.
                await _main!.OpenFolderAsync(pendingFolder, null, false);
                // Die Bilder des neuen Ordners übernehmen, wie sie die Bibliothek zeigt.
                var viewItems = _main!.ViewItems();
                // An empty folder leaves the current list in place; finally still releases the
                // lock.
                if (viewItems.Count == 0) return;
                // Refilled in place, so the list reference stays the same.
                _items.Clear();
                _items.AddRange(viewItems);
                _pendingFolder = null;
                // Going forward starts at the first image, going backward at the last.
                Show(dir > 0 ? 0 : _items.Count - 1);
            }
            finally { _changingFolder = false; }
            return;
        }

        // Captured without raising it, so any image change during the lookup discards the offer.
        int req = _request;
        sibling = await Task.Run(() =>
        {
            // A failing lookup counts the same as having no further folder.
            try { return FolderNavigator.Sibling(folder, dir); }
            catch { return null; }
        });
        if (req != _request) return;
        // No sibling leaves no offer, so the next step looks up again.
        _pendingFolder = sibling is null ? null : (dir, sibling);
        InfoRight.Text = sibling is not null
            ? (dir > 0 ? L.F("Letztes Bild im Ordner – nochmals → öffnet «{0}»", Path.GetFileName(sibling))
                       : L.F("Erstes Bild im Ordner – nochmals ← öffnet «{0}»", Path.GetFileName(sibling)))
            : (dir > 0 ? L.T("Letztes Bild – kein weiterer Ordner mit Bildern")
                       : L.T("Erstes Bild – kein vorheriger Ordner mit Bildern"));
        // Keeps the hint visible for the full hide interval.
        ShowChromeBriefly();
    }

    /// <summary>
    /// Used by tests, together with the helper that shows the loupe at a point.
    /// </summary>
    internal bool IsLoupeVisible => _loupe?.Visibility == Visibility.Visible;
    internal void ShowLoupeAtForTest(Point p) { if (!IsLoupeVisible) ToggleLoupe(); UpdateLoupe(p); }

    /// <summary>
    /// Builds the loupe once on the first call, then toggles its visibility and the hint.
    /// </summary>
    private void ToggleLoupe()
    {
        if (_loupe == null)
        {
            // Relative viewbox units let UpdateLoupe give the visible part as fractions of the
            // image.
            _loupeBrush = new ImageBrush { ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Stretch = Stretch.Fill };
            // Nearest-neighbour scaling shows single pixels as sharp blocks.
            RenderOptions.SetBitmapScalingMode(_loupeBrush, BitmapScalingMode.NearestNeighbor);
            // A corner radius of half the size makes the border a circle; it ignores hit testing
            // so mouse input still reaches the view.
            _loupe = new Border
            {
                Width = LoupeSize, Height = LoupeSize, CornerRadius = new CornerRadius(LoupeSize / 2d),
                BorderThickness = new Thickness(2), BorderBrush = new SolidColorBrush(Color.FromArgb(192, 255, 255, 255)),
                Background = _loupeBrush, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Opacity = .6 },
                Visibility = Visibility.Collapsed
            };
            ((Panel)View.Parent).Children.Add(_loupe);
            // Added only once, beside the chrome handler of the constructor; it works only while
            // the loupe is visible.
            MouseMove += (_, e) => UpdateLoupe(e.GetPosition(View));
        }
        _loupe.Visibility = _loupe.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // Positions the loupe under the pointer right away instead of waiting for the next move.
        if (_loupe.Visibility == Visibility.Visible) UpdateLoupe(Mouse.GetPosition(View));
        InfoRight.Text = _loupe.Visibility == Visibility.Visible
            ? L.F("Lupe {0}× – U blendet sie aus", LoupeFactor) : "";
    }

    /// <summary>
    /// Shows an enlarged part of the image around the pointer in the round loupe.
    /// </summary>
    private void UpdateLoupe(Point mouse)
    {
        if (_loupe is not { Visibility: Visibility.Visible } || _loupeBrush is null || View.Source is not BitmapSource src) return;
        var size = View.PixelSize;          // Bildgrösse in logischen Pixeln
        if (size.Width <= 0 || size.Height <= 0) return;
        // Maps the pointer to image coordinates in logical pixels.
        var logical = View.ScreenToImage(mouse);
        // At Scale 1 the loupe shows 280 / 3 ≈ 93 image pixels across its 280 units, a threefold
        // enlargement.
        double span = LoupeSize / (View.Scale * LoupeFactor); // Quellausschnitt in logischen Pixeln
        _loupeBrush.ImageSource = src;
        // Centres the source rectangle on the pointer as fractions of the image. With a
        // 4000-pixel-wide image, X = 2000 and span 93.3, the left edge is (2000 − 46.7) / 4000 ≈
        // 0.488 and the width ≈ 0.023.
        _loupeBrush.Viewbox = new Rect((logical.X - span / 2) / size.Width, (logical.Y - span / 2) / size.Height,
            span / size.Width, span / size.Height);
        // The border is aligned top-left, so this margin puts its centre on the pointer.
        _loupe.Margin = new Thickness(mouse.X - LoupeSize / 2, mouse.Y - LoupeSize / 2, 0, 0);
        bool insideImage = logical.X >= 0 && logical.Y >= 0 && logical.X < size.Width && logical.Y < size.Height;
        // Outside the image the loupe is hidden by opacity while staying in the layout.
        _loupe.Opacity = insideImage ? 1 : 0;
    }

    /// <summary>
    /// In right-to-left reading the click zones swap direction.
    /// </summary>
    private void Prev_Click(object sender, MouseButtonEventArgs e) { Go(_rtl ? 1 : -1); e.Handled = true; }
    private void Next_Click(object sender, MouseButtonEventArgs e) { Go(_rtl ? -1 : 1); e.Handled = true; }

    /// <summary>Querformatige Seiten stehen in der Doppelseite für sich.</summary>
    private bool IsWide(int i) => i >= 0 && i < _items.Count && _items[i].PixelWidth > _items[i].PixelHeight;

    /// <summary>
    /// Scales both pages to the taller height and draws them side by side into one bitmap. A
    /// 1000×1500 left page and an 800×1200 right page give a height of 1500, widths 1000 and 1000,
    /// and a 2000×1500 result.
    /// </summary>
    private static BitmapSource ComposeSpread(BitmapSource left, BitmapSource right)
    {
        double height = Math.Max(left.PixelHeight, right.PixelHeight);
        double lw = left.PixelWidth * height / left.PixelHeight;
        double rw = right.PixelWidth * height / right.PixelHeight;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(left, new Rect(0, 0, lw, height));
            dc.DrawImage(right, new Rect(lw, 0, rw, height));
        }
        // At 96 dpi one drawing unit is one pixel.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(lw + rw), (int)height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Frozen so UpdateInfoPanel, which needs a frozen source, can read it on a worker thread
        // for the histogram.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Switches spread mode and shows the current image again in the new mode.
    /// </summary>
    private void ToggleSpread()
    {
        _spread = !_spread;
        if (_comic != null)
        {
            // Der Lesefluss eines Comics ist eine dauerhafte Einstellung, keine für diese Sitzung.
            App.Settings.Comic.Spread = _spread;
            App.Settings.Save();
        }
        // Reloads so the pair is composed or split.
        Show(_index);
    }

    /// <summary>
    /// Switches reading direction; in comic mode it is stored in the settings.
    /// </summary>
    private void ToggleRtl()
    {
        _rtl = !_rtl;
        if (_comic != null) { App.Settings.Comic.Rtl = _rtl; App.Settings.Save(); }
        if (_shown == 2) Show(_index);      // die Anordnung der Hälften wechselt – sonst nur die Fusszeile
        else UpdateInfo();
    }

    /// <summary>Jedes Bild kennt nur seine erste Seite; liefert der Dekoder mehrere, ist es mehrseitig.</summary>
    private async Task DetectPagesAsync(string path, int req)
    {
        // Animierte Dateien sind Einzelbilder über die Zeitleiste, keine Seiten.
        if (AnimationDecoder.CanAnimate(path)) return;
        // Reads the header on a worker thread; a read error counts as a single page.
        int n = await Task.Run(() =>
        {
            try { return ImageLoader.ReadHeader(path).FrameCount; } catch { return 1; }
        });
        // Stale results and single-page files change nothing.
        if (req != _request || n <= 1) return;
        _pageCount = n;
        UpdateInfo();
    }

    /// <summary>Wechselt die Seite einer mehrseitigen Datei und passt sie ein, da jede Seite anders
    /// gross sein kann.</summary>
    private async void ShowPage(int page)
    {
        // Only files with detected pages and a current path take part.
        if (_pageCount <= 1 || CurrentPath is not string path) return;
        // Out-of-range pages are clamped; the same page is not reloaded.
        page = Math.Clamp(page, 0, _pageCount - 1);
        if (page == _page) return;
        // A new generation discards the load of the previous page; a later Show in turn overrides
        // this one.
        int req = ++_request;
        _page = page;
        try
        {
            var bmp = await Task.Run(() =>
            {
                // Decodes the page off the UI thread; the Skia bitmap is disposed once it is
                // converted.
                using var skBmp = ImageLoader.LoadPage(path, page, 0);
                return BitmapConvert.ToBitmapSource(skBmp);
            });
            if (req != _request) return;
            Message.Text = "";
            View.LogicalPixelSize = null;
            View.Source = bmp;
            // Fitted again, since pages of one file can differ in size.
            View.Fit();
        }
        catch (Exception ex)
        {
            if (req != _request) return;
            // The page is shown one-based.
            Message.Text = L.F("Seite {0} kann nicht angezeigt werden:\n{1}", page + 1, ex.Message);
        }
        UpdateInfo();
    }

    /// <summary>Je nach Inhalt eine Seite bzw. ein Animationsbild weiter.</summary>
    private void StepPageOrFrame(int delta)
    {
        // A running animation takes precedence; files that are neither animated nor multi-page
        // ignore the step.
        if (_anim.IsActive) { _anim.StepFrame(delta); UpdateInfo(); }
        else if (_pageCount > 1) ShowPage(_page + delta);
    }

    /// <summary>Das angezeigte Bild (Animationsbild bzw. Seite) als PNG speichern.</summary>
    private void SaveShownAsPng()
    {
        // A spread is refused because it combines two files; so is an empty view.
        if (CurrentPath is not string path || View.Source is not BitmapSource src || _shown == 2) return;   // Doppelseite zeigt zwei Dateien
        // The slideshow pauses during the dialog and resumes afterwards only if it was running.
        bool wasRunning = IsSlideshowRunning;
        if (wasRunning) ToggleSlidePause();
        // The file name gets the one-based frame or page, such as frame 3 becoming a
        // "_Bild3"-style suffix.
        string frame = _anim.IsActive ? L.F("_Bild{0}", _anim.FrameIndex + 1)
            : _pageCount > 1 ? L.F("_Seite{0}", _page + 1) : "";
        // Comic pages default to the user's Pictures folder, other images to the folder of the
        // file.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("Als PNG speichern"),
            InitialDirectory = _comic != null ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) : Path.GetDirectoryName(path),
            FileName = Path.GetFileNameWithoutExtension(path) + frame,
            Filter = "PNG (*.png)|*.png",
            OverwritePrompt = true, AddExtension = true
        };
        if (dlg.ShowDialog(this) == true)
        {
            try
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(src));
                // Encodes into a temporary file beside the target and then moves it over, so an
                // existing file is replaced only after encoding succeeded.
                string tmp = dlg.FileName + ".sollavo-tmp";
                using (var fs = File.Create(tmp)) enc.Save(fs);
                File.Move(tmp, dlg.FileName, overwrite: true);
                // Clears the slideshow status so a later refresh does not show an outdated entry.
                _slideStatus = null;
                InfoRight.Text = L.F("Gespeichert: {0}", Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                // Errors only show a message; the slideshow still resumes below.
                MessageBox.Show(this, L.F("Speichern fehlgeschlagen:\n{0}", ex.Message), L.T("Als PNG speichern"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        if (wasRunning) ToggleSlidePause();
        View.Focus();
    }

    /// <summary>
    /// The setting switches both the caption and its EXIF read.
    /// </summary>
    private bool ShowCaptionExif => App.Settings.Slideshow.ShowInfo;

    // ---- Diashow: feste oder zufällige Reihenfolge, jedes Bild einmal pro Durchlauf --------

    private void StartSlideshow()
    {
        // Builds the play order and starts at the image on screen.
        if (_items.Count == 0) return;
        var sl = App.Settings.Slideshow;
        _order = Enumerable.Range(0, _items.Count).ToList();
        if (sl.Random)
        {
            var rnd = new Random();
            // Fisher–Yates shuffle: each position swaps with a random one at or before it.
            for (int i = _order.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                (_order[i], _order[j]) = (_order[j], _order[i]);
            }
            // Das gerade angesehene Bild rückt nach vorn und begründet den Lauf.
            int at = _order.IndexOf(_index);
            (_order[0], _order[at]) = (_order[at], _order[0]);
            // The current image was moved to the front, so the run starts at position 0.
            _orderPos = 0;
        }
        else _orderPos = _index;
        _slideshow = true;
        _slidePaused = false;
        // Clamped to between 0.5 s and one hour.
        _slideTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(sl.IntervalSeconds, 0.5, 3600));
        _slideStatus = L.F("▶ Diashow {0} s", sl.IntervalSeconds);
        _infoPinned = false;      // die Oberfläche blendet sich im Diabetrieb wieder aus
        // Shows the start image, which also starts the timer at the end of Show.
        Show(_order[_orderPos]);
    }

    private void StopSlideshow(string? status = null)
    {
        // Drops the order, so Go falls back to list indices.
        _slideshow = false;
        _slidePaused = false;
        _slideTimer.Stop();
        _order = null;
        // Eine Abschlussmeldung bleibt in der Statuszeile stehen.
        _slideStatus = status;
        // Removing the fade animation first is needed, because a running animation keeps holding
        // the opacity value.
        View.BeginAnimation(OpacityProperty, null);
        View.Opacity = 1;
        // Hides the caption.
        SlideCaption.Visibility = Visibility.Collapsed;
        UpdateInfo();
    }

    private void ToggleSlidePause()
    {
        // Toggles pausing; resuming restarts the full interval.
        _slidePaused = !_slidePaused;
        if (_slidePaused) { _slideTimer.Stop(); _slideStatus = L.T("⏸ Diashow angehalten"); }
        else { _slideTimer.Start(); _slideStatus = L.F("▶ Diashow {0} s", App.Settings.Slideshow.IntervalSeconds); }
        UpdateInfo();
    }

    private void SlideNext()
    {
        // A tick after pause or stop does nothing.
        if (!IsSlideshowRunning || _order is null) return;
        // At the end of the order without looping the show stops with a final message.
        if (_orderPos + 1 >= _order.Count && !App.Settings.Slideshow.Loop)
        {
            // Am Ende anhalten und das melden.
            StopSlideshow(L.T("Diashow beendet"));
            ShowChromeBriefly();
            return;
        }
        // Go steps through the order and wraps when looping is on.
        Go(1);
    }

    // ---- Bildunterschrift ----------------------------------------------------------------------

    private string? _exifPath;

    /// <summary>Bildunterschrift der Diashow: Dateiname und Aufnahmezeit.</summary>
    private void UpdateCaption()
    {
        // The caption appears only in a running slideshow with the info setting on.
        if (!_slideshow || !ShowCaptionExif || _items.Count == 0)
        {
            SlideCaption.Visibility = Visibility.Collapsed;
            return;
        }
        var item = _items[_index];
        string text = item.Name;
        // Adds the capture time only when the cached EXIF belongs to this image; otherwise only
        // the name shows until the read finishes.
        if (_exifPath == item.Path && _exif?.Taken is DateTime taken)
            text += "   ·   " + taken.ToString("dd.MM.yyyy HH:mm");
        SlideCaptionText.Text = text;
        SlideCaption.Visibility = Visibility.Visible;
    }

    private async void UpdateCaptionExifAsync(string path, int req)
    {
        // Cached EXIF for this file is reused without reading again.
        if (_exifPath != path)
        {
            // Reads EXIF off the UI thread.
            var exif = await Task.Run(() => ExifReader.Read(path));
            // A newer image makes this result stale, so the cache is not overwritten.
            if (req != _request) return;
            _exif = exif;
            _exifPath = path;
        }
        UpdateCaption();
    }

    // ---- Infofeld rechts: Histogramm und Einzelheiten ----------------------------------------

    private void ToggleInfoPanel()
    {
        // Toggles the panel and pins or unpins the chrome with it.
        bool open = InfoPanel.Visibility != Visibility.Visible;
        InfoPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Offen bleibt die Oberfläche; zu schaltet sie weg wie immer.
        _infoPinned = open;
        SetChrome(open);
        if (open) UpdateInfoPanel();
    }

    private async void UpdateInfoPanel()
    {
        // Does nothing while the panel is hidden or the list is empty.
        if (InfoPanel.Visibility != Visibility.Visible || _items.Count == 0) return;
        var item = _items[_index];
        // Only this counter is raised, so image loading is left alone.
        int req = ++_infoRequest;
        // A thumbnail carries a logical size, so only a full bitmap is used for the histogram.
        var source = View.Source is not null && View.LogicalPixelSize is null ? View.Source : null;
        var cachedExif = _exifPath == item.Path ? _exif : null;

        // Separates the cached value "no EXIF" from "not read yet".
        bool haveExif = _exifPath == item.Path;
        var (exif, hist) = await Task.Run(() =>
        {
            // EXIF and histogram are both computed on a worker thread.
            var meta = haveExif ? cachedExif : ExifReader.Read(item.Path);
            Histogram? h = null;
            // Only a frozen bitmap may be read from another thread; errors simply leave no
            // histogram.
            try { if (source?.IsFrozen == true) h = ComputeHistogram(source); } catch { }
            return (meta, h);
        });
        // A newer call supersedes this one.
        if (req != _infoRequest) return;
        // Shared with the caption, which reuses it.
        _exif = exif;
        _exifPath = item.Path;
        DrawHistogram(hist);
        FillDetails(item, source, exif);
    }

    private static Histogram? ComputeHistogram(BitmapSource src)
    {
        // Every format is 32-bit after the conversion below, so a row has 4 bytes per pixel.
        int width = src.PixelWidth, height = src.PixelHeight;
        int stride = width * 4;

        // BGR-Quellen haben kein Alpha; es muss nach dem Kopieren als 255 gelten.
        bool opaqueBgr = src.Format == PixelFormats.Bgr32 || src.Format == PixelFormats.Bgr24;
        // Other formats, such as Bgr24, are converted to Bgra32.
        if (src.Format != PixelFormats.Bgr32 && src.Format != PixelFormats.Pbgra32 && src.Format != PixelFormats.Bgra32)
        {
            // Frozen so the converted bitmap can still be read on this worker thread.
            var converted = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            src = converted;
        }

        // Nur jede n-te Zeile abtasten, damit höchstens rund eine Million Pixel anfallen.
        const int WorkingPixels = 1_000_000;
        // A 6000×4000 image has 24 million pixels, so step = 24 and sampleHeight = ceil(4000 / 24)
        // = 167 rows, about one million pixels.
        int step = Math.Max(1, (int)Math.Ceiling(width * (double)height / WorkingPixels));
        int sampleHeight = (height + step - 1) / step;
        // The size is computed as long, so very large images cannot overflow an int.
        var small = new byte[(long)sampleHeight * stride];
        var row = new byte[stride];
        for (int i = 0; i < sampleHeight; i++)
        {
            // Copies one full row at every step-th line.
            src.CopyPixels(new Int32Rect(0, i * step, width, 1), row, stride, 0);
            System.Buffer.BlockCopy(row, 0, small, i * stride, stride);
        }
        if (opaqueBgr)
            for (int i = 3; i < small.Length; i += 4) small[i] = 255;
        // Builds the histogram from the reduced rows only.
        return Histogram.FromBgra(small, width, sampleHeight, stride, int.MaxValue);
    }

    /// <summary>Das Histogramm als überlagerte Säulenflächen plus Leuchtkraft-Linie.</summary>
    private void DrawHistogram(Histogram? h)
    {
        // Without data all curves are cleared and a note is shown.
        if (h is null || h.Samples == 0)
        {
            HistR.Data = HistG.Data = HistB.Data = HistL.Data = null;
            HistClip.Text = L.T("Kein Histogramm verfügbar.");
            return;
        }
        // Die Randwerte 0 und 255 zählen beim Maximum nicht, sonst drücken beschnittene Pixel die Kurven flach.
        double max = 1;
        // One shared maximum for all channels keeps the curves comparable.
        foreach (var ch in new[] { h.Red, h.Green, h.Blue, h.Luma })
            for (int i = 1; i < 255; i++) max = Math.Max(max, ch[i]);
        HistR.Data = Area(h.Red, max);
        HistG.Data = Area(h.Green, max);
        HistB.Data = Area(h.Blue, max);
        HistL.Data = Line(h.Luma, max);
        HistClip.Text = L.F("Lichter beschnitten: {0:0.0} %   ·   Tiefen beschnitten: {1:0.0} %",
            h.HighlightClip * 100, h.ShadowClip * 100);
    }

    /// <summary>
    /// Maps a count onto the 100-unit canvas height with zero at the bottom; values above max are
    /// capped at the top. With max 500, count 250 gives 50.
    /// </summary>
    private static double Y(int count, double max) => 100 - Math.Min(100, count / max * 100);

    /// <summary>
    /// A filled area from the bottom-left along the values to the bottom-right.
    /// </summary>
    private static Geometry Area(int[] values, double max)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(0, 100), true, true);
            for (int i = 0; i < 256; i++) ctx.LineTo(new Point(i, Y(values[i], max)), false, false);
            ctx.LineTo(new Point(255, 100), false, false);
        }
        // Frozen geometry cannot be changed afterwards.
        g.Freeze();
        return g;
    }

    /// <summary>
    /// An open, unfilled line through the values, drawn as a stroke.
    /// </summary>
    private static Geometry Line(int[] values, double max)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(0, Y(values[0], max)), false, false);
            for (int i = 1; i < 256; i++) ctx.LineTo(new Point(i, Y(values[i], max)), true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Rebuilds the details grid in two columns, label and value.
    /// </summary>
    private void FillDetails(ImageItem item, BitmapSource? src, ExifInfo? exif)
    {
        DetailGrid.Children.Clear();
        DetailGrid.RowDefinitions.Clear();
        var rows = new List<(string K, string V)>
        {
            (L.T("Datei"), item.Name),
            (L.T("Format"), item.Format),
            (L.T("Abmessungen"), src is not null && !_anim.IsActive
                ? $"{src.PixelWidth} × {src.PixelHeight} px" : item.Dimensions + " px"),
            (L.T("Dateigrösse"), item.FileSizeText),
            (L.T("Geändert"), item.Modified.ToString("dd.MM.yyyy HH:mm"))
        };
        if (item.Label != ColorLabel.None) rows.Add((L.T("Farbetikett"), LibraryActions.LabelName(item.Label)));
        if (item.Keywords.Count > 0) rows.Add((L.T("Stichwörter"), item.KeywordText));
        // Without EXIF a single placeholder row is shown.
        if (exif is not null && !exif.IsEmpty) rows.AddRange(exif.Describe());
        else rows.Add((L.T("EXIF"), L.T("keine Aufnahmedaten")));

        // The label brush comes from the dark theme resources.
        var label = (Brush)FindResource("SubText");
        for (int i = 0; i < rows.Count; i++)
        {
            // One auto-height row per entry; values wrap in the wide column.
            DetailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = new TextBlock { Text = rows[i].K, Foreground = label, Margin = new Thickness(0, 2, 12, 2), FontSize = 12 };
            var v = new TextBlock { Text = rows[i].V, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2), FontSize = 12 };
            Grid.SetRow(k, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
            DetailGrid.Children.Add(k); DetailGrid.Children.Add(v);
        }
    }

    /// <summary>
    /// Runs as PreviewKeyDown, so the window sees keys before the zoom view.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        bool shift = mods.HasFlag(ModifierKeys.Shift);
        // Branches set this to false to let a key pass on unhandled.
        bool handled = true;
        switch (e.Key)
        {
            case Key.Escape: case Key.F11: Close(); break;
            // Space pauses a slideshow instead of paging.
            case Key.Space: if (_slideshow) ToggleSlidePause(); else Go(1); break;
            case Key.Back: Go(-1); break;
            case Key.PageUp: if (ctrl) StepPageOrFrame(-1); else Go(-1); break;
            case Key.PageDown: if (ctrl) StepPageOrFrame(1); else Go(1); break;
            case Key.OemComma: StepPageOrFrame(-1); break;
            case Key.OemPeriod: StepPageOrFrame(1); break;
            // With Ctrl or Shift the arrows pan instead of paging; left and right follow the
            // reading direction.
            case Key.Right: if (ctrl || shift) View.PanStep(1, 0); else Go(_rtl ? -1 : 1); break;
            case Key.Left: if (ctrl || shift) View.PanStep(-1, 0); else Go(_rtl ? 1 : -1); break;
            case Key.Down: if (ctrl || shift) View.PanStep(0, 1); else Go(1); break;
            case Key.Up: if (ctrl || shift) View.PanStep(0, -1); else Go(-1); break;
            // Home and End jump only outside a slideshow, which has its own order.
            case Key.Home: if (_order is null) Show(0); else handled = false; break;
            case Key.End: if (_order is null) Show(_items.Count - 1); else handled = false; break;
            case Key.Return: case Key.Z: case Key.Multiply: View.ToggleFitActual(); break;
            // 1.25 and 0.8 cancel each other out.
            case Key.Add: case Key.OemPlus: View.ZoomBy(1.25); break;
            case Key.Subtract: case Key.OemMinus: View.ZoomBy(0.8); break;
            case Key.NumPad0: if (ctrl) handled = false; else View.Fit(); break;
            case Key.NumPad1: if (ctrl) handled = false; else View.ActualSize(); break;
            // Ctrl+0…5 set the rating 0…5; Ctrl+6…9 pick Labels[0…3], so Ctrl+7 gives Labels[1].
            // Without Ctrl, 0 and 1 fit or show actual size.
            case Key.D0: case Key.D1: case Key.D2: case Key.D3: case Key.D4:
            case Key.D5: case Key.D6: case Key.D7: case Key.D8: case Key.D9:
                // Strg+0…5 bewertet, Strg+6…9 setzt ein Farbetikett.
                if (ctrl && _comic != null) ComicReadOnly();
                else if (ctrl && e.Key <= Key.D5) SetRating(e.Key - Key.D0);
                else if (ctrl) SetLabel(LibraryActions.Labels[e.Key - Key.D6]);
                else if (e.Key == Key.D0) View.Fit();
                else if (e.Key == Key.D1) View.ActualSize();
                else handled = false;
                break;
            case Key.S:
                if (ctrl) SaveShownAsPng();
                else if (_slideshow) StopSlideshow();
                else StartSlideshow();
                break;
            // P pauses or resumes an animation.
            case Key.P: if (ctrl) handled = false; else _anim.TogglePause(); break;
            case Key.D:
                // Shift+D switches the reading direction, plain D the spread.
                if (shift && !ctrl) ToggleRtl();
                else if (ctrl) handled = false;
                else ToggleSpread();
                break;
            case Key.U: if (ctrl) handled = false; else ToggleLoupe(); break;
            // Plain O passes the current file to LibraryActions.RecognizeTextAsync.
            case Key.O:
                if (ctrl) handled = false;
                else if (CurrentPath is string textPath) LibraryActions.RecognizeTextAsync(this, textPath);
                break;
            // Ctrl+Alt+C may arrive as Key.C or, with Alt held, as Key.System with SystemKey C;
            // both cases copy the pixels.
            case Key.C:
                if (!ctrl || !mods.HasFlag(ModifierKeys.Alt)) handled = false;
                else if (CurrentPath is string copyPath) LibraryActions.CopyPixelsAsync(this, copyPath, s => InfoRight.Text = s);
                break;
            case Key.System:
                if (e.SystemKey != Key.C || !ctrl) handled = false;
                else if (CurrentPath is string systemPath) LibraryActions.CopyPixelsAsync(this, systemPath, s => InfoRight.Text = s);
                break;
            // The info panel toggle manages the chrome itself.
            case Key.I: ToggleInfoPanel(); break;
            case Key.X: ExportCurrent(); break;
            // In comic mode Ctrl still allows delete, edit and mark; R, L and T with Ctrl pass on.
            case Key.Delete: if (_comic != null && !ctrl) ComicReadOnly(); else DeleteCurrent(); break;
            case Key.E: if (_comic != null && !ctrl) ComicReadOnly(); else EditCurrent(); break;
            case Key.M: if (_comic != null && !ctrl) ComicReadOnly(); else ToggleMark(); break;
            case Key.R: if (ctrl) handled = false; else if (_comic != null) ComicReadOnly(); else Rotate(LosslessOp.RotateRight); break;
            case Key.L: if (ctrl) handled = false; else if (_comic != null) ComicReadOnly(); else Rotate(LosslessOp.RotateLeft); break;
            case Key.T: if (ctrl) handled = false; else if (_comic != null) ComicReadOnly(); else EditKeywords(); break;
            default: handled = false; break;
        }
        if (handled)
        {
            e.Handled = true;
            if (e.Key != Key.I) ShowChromeBriefly();
        }
    }

    /// <summary>Der Comic gehört dem Laden, nicht der Oberfläche: Löschen/Drehen/Bewerten gelten nur
    /// einzelnen Bildern und stünden hier ohnehin auf verschobenen Seiten.</summary>
    private void ComicReadOnly() => InfoRight.Text = L.T("Comic-Seiten lassen sich nur ansehen; Strg+S speichert eine Seite als PNG.");

    /// <summary>
    /// Flips the mark, stores it and saves the metadata immediately.
    /// </summary>
    private void ToggleMark()
    {
        if (_items.Count == 0) return;
        var item = _items[_index];
        item.Marked = !item.Marked;
        App.Metadata.SetMarked(item.Path, item.Marked);
        App.Metadata.Save();
        UpdateInfo();
    }

    /// <summary>
    /// Stores the rating 0–5 and saves at once.
    /// </summary>
    private void SetRating(int r)
    {
        if (_items.Count == 0) return;
        var item = _items[_index];
        item.Rating = r;
        App.Metadata.SetRating(item.Path, r);
        App.Metadata.Save();
        UpdateInfo();
    }

    /// <summary>Setzt das Farbetikett des angezeigten Bildes.</summary>
    private void SetLabel(ColorLabel label)
    {
        // Applies the label through the library's shared action.
        if (_items.Count == 0) return;
        LibraryActions.ApplyLabel(new[] { _items[_index] }, label);
        UpdateInfo();
        UpdateInfoPanel();
    }

    /// <summary>
    /// Pauses a running slideshow around the keyword dialog.
    /// </summary>
    private void EditKeywords()
    {
        if (_items.Count == 0) return;
        bool wasRunning = IsSlideshowRunning;
        if (wasRunning) ToggleSlidePause();
        LibraryActions.EditKeywords(this, new[] { _items[_index] });
        if (wasRunning) ToggleSlidePause();
        UpdateInfoPanel();
        View.Focus();
    }

    /// <summary>Dreht das angezeigte Bild verlustfrei auf dem Datenträger.</summary>
    private async void Rotate(LosslessOp op)
    {
        // Rotates the file on disk, pausing a running slideshow for it.
        if (_items.Count == 0) return;
        bool wasRunning = IsSlideshowRunning;
        if (wasRunning) ToggleSlidePause();
        var item = _items[_index];
        var done = await LibraryActions.RotateLosslessAsync(this, new[] { item }, op);
        if (wasRunning) ToggleSlidePause();
        // Reloads only if something was rotated and the same image is still shown after the await.
        if (done.Count > 0 && CurrentPath == item.Path)
        {
            // Forces EXIF and file details to be read again after the rotation.
            _exifPath = null;             // Infoblock und Dateigröße holen den aktuellen Stand
            Show(_index);
        }
        View.Focus();
    }

    /// <summary>Exportieren wie in der Bibliothek – die Fehlerlogik steht in ExportWindow.ShowFor.</summary>
    private void ExportCurrent()
    {
        // Opens the library's export window for the current file.
        if (CurrentPath is not string p) return;
        ExportWindow.ShowFor(this, p);
        View.Focus();
    }

    /// <summary>Öffnet das Bild im Editor und lädt es danach neu.</summary>
    private void EditCurrent()
    {
        // Uses the main window's editor when there is one, otherwise a dialog owned by this
        // window.
        if (CurrentPath is not string path) return;
        if (_main != null) _main.OpenEditor(path);
        else new EditorWindow(path) { Owner = this }.ShowDialog();
        App.Previews.Invalidate(path);   // ein gespeichertes Original liegt in der Vorschau noch als altes im Speicher
        // Reloads the image so the edited version is shown.
        Show(_index);
    }

    private void DeleteCurrent()
    {
        // Deletes the current file and moves on to the next image.
        if (CurrentPath is not string path) return;
        // Stops if the deletion was cancelled or failed.
        if (!MainWindow.DeleteFiles(this, new[] { path })) return;
        int removed = _index;
        _items.RemoveAt(removed);
        // Closes when nothing is left.
        if (_items.Count == 0) { Close(); return; }
        if (_order is not null)
        {
            // Removes the value, then shifts higher indices down. [4, 1, 3, 0, 2] without 1
            // becomes [4, 3, 0, 2], then [3, 2, 0, 1].
            _order.Remove(removed);
            for (int i = 0; i < _order.Count; i++)
                if (_order[i] > removed) _order[i]--;
            if (_order.Count == 0) { Close(); return; }
            // The same position now holds the next image of the order, or the last one.
            _orderPos = Math.Min(_orderPos, _order.Count - 1);
            Show(_order[_orderPos]);
        }
        else Show(Math.Min(_index, _items.Count - 1));
    }
}
