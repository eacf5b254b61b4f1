/*
 * Decodes a GIF or WebP file with SkiaSharp's codec into a list of full-canvas BGRA bitmaps, one
 * per frame. Each frame is drawn over a copy of the composited frame it depends on, so frames are
 * decoded in order and earlier ones stay alive until the list is complete. The caller owns the
 * returned frames and must dispose each one.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GalleRex.Core.Imaging;

/// <summary>One frame of an animation. Bitmaps are fully composited, i.e. what you see on screen at that moment.</summary>
public sealed record AnimationFrame(SKBitmap Bitmap, int DurationMs) : IDisposable
{
    public void Dispose() => Bitmap.Dispose();
}

/// <summary>Decodes multi-frame animations (GIF, animated WebP).</summary>
public static class AnimationDecoder
{
    /// <summary>Frames are stored fully composited, so memory grows with the frame count.</summary>
    public const long DefaultMaxBytes = 400L << 20;

    public static bool CanAnimate(string path) => SupportedFormats.FormatName(path) is "GIF" or "WebP";

    /// <summary>Number of frames in the file (1 if it cannot be animated).</summary>
    public static int FrameCount(string path)
    {
        if (!CanAnimate(path))
        {
            return 1;
        }

        try
        {
            using var codec = SKCodec.Create(path);
            // A null codec and a frame count of 0 both give 1.
            return codec is null ? 1 : Math.Max(1, codec.FrameCount);
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>Decode all frames fully composited – or <c>null</c> when this is not an animation or too large.</summary>
    public static List<AnimationFrame>? Decode(string path, long maxBytes = DefaultMaxBytes, CancellationToken ct = default)
    {
        if (!CanAnimate(path))
        {
            return null;
        }

        using var codec = SKCodec.Create(path);
        if (codec is null || codec.FrameCount < 2)
        {
            return null;
        }

        var infos = codec.FrameInfo;
        var canvasInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // The cast to long keeps the product from overflowing. With the default limit of 400 << 20
        // bytes, a 500x500 canvas takes 1,000,000 bytes, so 419 frames pass and 420 are refused.
        if ((long)canvasInfo.BytesSize * infos.Length > maxBytes)
        {
            return null;
        }

        var frames = new List<AnimationFrame>(infos.Length);
        try
        {
            for (int i = 0; i < infos.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var canvas = new SKBitmap(canvasInfo);
                int required = infos[i].RequiredFrame;
                if (required >= 0 && required < frames.Count)
                {
                    // The frame builds on the already composited required frame.
                    frames[required].Bitmap.CopyTo(canvas);
                }
                else
                {
                    // Independent frame: start from a transparent canvas.
                    canvas.Erase(SKColors.Transparent);
                    // A value of -1 tells the codec that no earlier frame is in the canvas. Frames
                    // are added in order, so a required index that is not in the list yet is
                    // treated as an independent frame.
                    required = -1;
                }

                // With IncompleteInput the partly decoded frame is kept. Any other failure stops
                // decoding at this frame and keeps the frames before it.
                var result = codec.GetPixels(canvasInfo, canvas.GetPixels(), new SKCodecOptions(i, required));
                if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                {
                    canvas.Dispose();
                    break;
                }

                int duration = infos[i].Duration;
                // Durations under 20 ms, including 0, become 100 ms; 20 ms or more is kept as is.
                frames.Add(new AnimationFrame(canvas, duration < 20 ? 100 : duration));
            }
        }
        catch
        {
            foreach (var frame in frames)
            {
                frame.Dispose();
            }

            // On any exception, including cancellation, the frames built so far are disposed
            // before the exception propagates.
            throw;
        }

        // If decoding fails on the second frame, only one frame is left, which is not an
        // animation, so it is freed and null is returned.
        if (frames.Count < 2)
        {
            foreach (var frame in frames)
            {
                frame.Dispose();
            }

            return null;
        }

        return frames;
    }
}
