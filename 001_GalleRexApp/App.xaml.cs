/*
 * The program: its shared state (settings, metadata, export profiles, the preview cache) and its
 * start. The command line decides what opens: a file or folder opens the gallery on it, "--capture"
 * (with "--tray" for no panel, as the autostart entry runs it) starts only the capture tool, and
 * nothing opens the gallery on the last folder.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media.Imaging;
using GalleRex.App.Capture;
using GalleRex.App.Services;
using GalleRex.App.Windows;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using GalleRex.Core.Loading;
using GalleRex.Core.Localization;

namespace GalleRex.App;

public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();
    public static MetadataStore Metadata { get; private set; } = null!;
    public static List<ExportProfile> Profiles { get; set; } = [];
    public static PreviewCache Previews { get; } = new();

    public static void SaveProfiles() => new ProfileStore().Save(Profiles);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Settings = AppSettings.Load();
        Metadata = new MetadataStore();
        Profiles = new ProfileStore().Load();
        L.Load();
        L.SetLanguage(Settings.Language);
        ThemeService.SetMode(Settings.Theme);
        IconService.Initialize(Settings.IconSet, Settings.IconSize, Settings.MenuFontSize);
        // When another instance runs the capture tool, its capture settings on disk win.
        AppSettings.KeepCaptureFromDisk = () => !CaptureInstance.IsOwner && CaptureInstance.OwnedElsewhere();

        var args = e.Args;
        if (args.Contains("--capture", StringComparer.OrdinalIgnoreCase))
        {
            if (CaptureService.Start(showPanel: !args.Contains("--tray", StringComparer.OrdinalIgnoreCase)) is null)
                Shutdown();
            return;
        }
        var path = args.FirstOrDefault(a => !a.StartsWith("--"));
        var main = new MainWindow(path);
        MainWindow = main;
        main.Show();
        if (Settings.CaptureWithProgram)
            CaptureService.Start(activate: false);
        _ = UpdateService.CheckAutomaticallyAsync(main);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Windows change settings as they go; they are written once here.
        Settings.Save();
        Metadata?.Save();
        base.OnExit(e);
    }
}

/// <summary>Decoded previews of the pictures last shown, shared by the windows.</summary>
public sealed class PreviewCache
{
    private const int Capacity = 8;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BitmapSource>> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _order = [];
    // The picture asked for last is decoded first; a request still waiting is lifted, not queued twice.
    private readonly LoadQueue _queue = new(2, "GalleRex-Preview");

    public Task<BitmapSource> GetAsync(string path)
    {
        lock (_order)
        {
            // A failed decode is tried again on the next request.
            if (_cache.TryGetValue(path, out var cached) && cached.Task.IsFaulted) Invalidate(path);
            if (_cache.TryGetValue(path, out cached))
            {
                if (!cached.Task.IsCompleted && _queue.Cancel(path)) Queue(path, cached);
                return cached.Task;
            }
            var entry = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
            _cache[path] = entry;
            _order.Add(path);
            while (_order.Count > Capacity)
            {
                // A dropped request that still waits is not decoded at all.
                if (_cache.TryRemove(_order[0], out var old) && _queue.Cancel(_order[0])) old.TrySetCanceled();
                _order.RemoveAt(0);
            }
            Queue(path, entry);
            return entry.Task;
        }
    }

    private void Queue(string path, TaskCompletionSource<BitmapSource> entry) => _queue.Enqueue(path, _ =>
    {
        using var bmp = ImageLoader.Load(path);
        return bmp.ToBitmapSource();
    }, (BitmapSource? bmp, Exception? error) =>
    {
        if (bmp is not null) entry.TrySetResult(bmp);
        else entry.TrySetException(error!);
    });

    /// <summary>Starts decoding the given pictures in the background, the first of them first.</summary>
    public void Preload(IEnumerable<string> paths)
    {
        foreach (var p in paths.Reverse()) _ = GetAsync(p);
    }

    public void Invalidate(string path)
    {
        lock (_order)
        {
            // A decode still waiting reads the file as it is now, so its entry stays (moved up).
            if (_cache.TryGetValue(path, out var entry) && !entry.Task.IsCompleted && _queue.Cancel(path))
            {
                Queue(path, entry);
                return;
            }
            _cache.TryRemove(path, out _);
            _order.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
