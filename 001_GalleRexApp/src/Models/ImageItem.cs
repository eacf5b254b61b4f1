/*
 * One picture of the open folder as the gallery, the viewer and the library actions see it: file
 * facts, the thumbnail with its loading state, and rating, colour label, mark and keywords, which
 * live in App.Metadata. The callers that change those four write the store themselves; the item
 * only keeps the shown value and tells bound cards through PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using GalleRex.App.Services;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;

namespace GalleRex.App.Models;

public enum ThumbState { None, Loading, Loaded, Failed }

public sealed class ImageItem : INotifyPropertyChanged
{
    private BitmapSource? _thumbnail;
    private ThumbState _state;
    private int _rating;
    private ColorLabel _label;
    private bool _marked;
    private List<string> _keywords = [];

    public ImageItem(string path)
    {
        Path = path;
        Reload();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string Format => SupportedFormats.FormatName(Path);
    public long FileSize { get; private set; }
    public string FileSizeText => ExportResult.FormatBytes(FileSize);
    public DateTime Modified { get; private set; }

    /// <summary>Size as shown (after the EXIF orientation); 0 until the thumbnail has loaded.</summary>
    public int PixelWidth { get; private set; }
    public int PixelHeight { get; private set; }
    public string Dimensions => PixelWidth > 0 ? $"{PixelWidth} × {PixelHeight}" : "";

    public BitmapSource? Thumbnail { get => _thumbnail; private set => Set(ref _thumbnail, value); }
    public ThumbState State { get => _state; private set => Set(ref _state, value); }

    public int Rating
    {
        get => _rating;
        set { if (Set(ref _rating, value)) OnChanged(nameof(Stars)); }
    }
    public string Stars => new string('★', Rating) + new string('☆', 5 - Rating);
    public ColorLabel Label { get => _label; set => Set(ref _label, value); }
    public bool Marked { get => _marked; set => Set(ref _marked, value); }
    public List<string> Keywords
    {
        get => _keywords;
        set { if (Set(ref _keywords, value)) OnChanged(nameof(KeywordText)); }
    }
    public string KeywordText => string.Join(", ", Keywords);

    /// <summary>Reads the file facts and the stored metadata again and drops the thumbnail, so the
    /// next LoadThumbnailAsync shows the changed file.</summary>
    public void Reload()
    {
        var info = new FileInfo(Path);
        FileSize = info.Exists ? info.Length : 0;
        Modified = info.Exists ? info.LastWriteTime : default;
        var meta = App.Metadata.Get(Path);
        Rating = meta.Rating;
        Label = meta.Label;
        Marked = meta.Marked;
        Keywords = meta.Keywords;
        PixelWidth = PixelHeight = 0;
        Thumbnail = null;
        State = ThumbState.None;
        OnChanged(nameof(FileSizeText));
        OnChanged(nameof(Modified));
        OnChanged(nameof(Dimensions));
    }

    /// <summary>Reads the size from the header and decodes a thumbnail of at most size pixels on a
    /// worker thread; a file that cannot be read ends in Failed.</summary>
    public async Task LoadThumbnailAsync(int size)
    {
        State = ThumbState.Loading;
        try
        {
            var (header, thumb) = await Task.Run(() =>
            {
                var h = ImageLoader.ReadHeader(Path);
                using var bmp = ImageLoader.Load(Path, size);
                return (h, bmp.ToBitmapSource());
            });
            PixelWidth = header.Width;
            PixelHeight = header.Height;
            OnChanged(nameof(Dimensions));
            Thumbnail = thumb;
            State = ThumbState.Loaded;
        }
        catch (Exception)
        {
            State = ThumbState.Failed;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        return true;
    }

    private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
