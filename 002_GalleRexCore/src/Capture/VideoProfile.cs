/*
 * Option lists for a video recording: its audio source and its quality level.
 */
namespace GalleRex.Core.Capture;

/// <summary>Audio source of a video recording.</summary>
public enum AudioSource
{
    None,
    System,
    Microphone,
}

/// <summary>Video recording quality.</summary>
public enum VideoQuality
{
    Low,
    Medium,
    High,
}
