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
    private readonly ConcurrentDictionary<string, Task<BitmapSource>> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<string> _order = new();

    public Task<BitmapSource> GetAsync(string path)
    {
        // A failed decode is tried again on the next request.
        if (_cache.TryGetValue(path, out var cached) && cached.IsFaulted) Invalidate(path);
        return _cache.GetOrAdd(path, p =>
        {
            _order.Enqueue(p);
            while (_order.Count > Capacity && _order.TryDequeue(out var old)) _cache.TryRemove(old, out _);
            return Task.Run(() =>
            {
                using var bmp = ImageLoader.Load(p);
                return (BitmapSource)bmp.ToBitmapSource();
            });
        });
    }

    /// <summary>Starts decoding the given pictures in the background.</summary>
    public void Preload(IEnumerable<string> paths)
    {
        foreach (var p in paths) _ = GetAsync(p);
    }

    public void Invalidate(string path) => _cache.TryRemove(path, out _);
}
