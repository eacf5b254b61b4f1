namespace GalleRex.Core.Shell;

/// <summary>Which Windows registration scope (HKCU shadow class vs. HKLM owner) is responsible for the handler.</summary>
public enum RegistrationScope
{
    /// <summary>No registration found that references our executable.</summary>
    None,
    /// <summary>Per-user (HKCU shadow class) is the current binding.</summary>
    CurrentUser,
    /// <summary>Machine-wide (HKLM owner class) is the current binding.</summary>
    Machine
}

/// <summary>Wallpaper placement style (<c>HKCU\Control Panel\Desktop\WallpaperStyle</c> + <c>TileWallpaper</c>).</summary>
public enum WallpaperStyle
{
    /// <summary>Crop so the desktop is filled, preserving aspect.</summary>
    Fill,
    /// <summary>Letterbox to the desktop, preserving aspect, background shows around it.</summary>
    Fit,
    /// <summary>Stretch the image to the desktop (may distort).</summary>
    Stretch,
    /// <summary>Center at native resolution, no scaling.</summary>
    Center,
    /// <summary>Repeat at native resolution.</summary>
    Tile,
    /// <summary>Stretch across the entire virtual desktop (multi-monitor span).</summary>
    Span
}
