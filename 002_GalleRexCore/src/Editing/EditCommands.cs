/*
 * Keeps a linear history of bitmap edits. Each EditOp record turns an input bitmap into a new one,
 * and EditSession owns the original, the op list, a position into it and one cached result bitmap.
 * Apply removes any undone ops before appending the new one, and Redo re-applies the next op to
 * the cached result. Undo and Reset rebuild from a copy of the original by replaying the first
 * _position ops. Every step disposes the bitmap it replaces and raises Changed afterwards, so
 * listeners always see Current already updated.
 */
using GalleRex.Core.Imaging;
using SkiaSharp;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.Core.Editing;

public sealed record ResizeOp(int Width, int Height) : EditOp(L.F("Größe {0} × {1}", Width, Height))
{
    public override SKBitmap Apply(SKBitmap input) => ImageOps.Resize(input, Width, Height);
}

public sealed record AdjustOp(int Brightness, int Contrast) : EditOp(L.F("Helligkeit {0}, Kontrast {1}", Brightness, Contrast))
{
    public override SKBitmap Apply(SKBitmap input) => ImageOps.BrightnessContrast(input, Brightness, Contrast);
}

/// <summary>
/// Linear destructive-edit session: holds the original bitmap, the op stack and its cached result so undo/redo is exact
/// and re-applying is the only cost. Any edit clears the redo branch.
/// </summary>
public sealed class EditSession : IDisposable
{
    /// <summary>
    /// Ops past _position are the redo branch; they stay in the list until the next Apply removes
    /// them.
    /// </summary>
    private readonly List<EditOp> _ops = [];
    private int _position;       // number of ops currently applied
    private SKBitmap _current;

    public SKBitmap Original { get; }
    public SKBitmap Current => _current;
    public string? SourcePath { get; }

    /// <summary>
    /// Returns a fresh list of only the applied ops, so undone ops are not exposed.
    /// </summary>
    public IReadOnlyList<EditOp> ActiveOps => _ops.Take(_position).ToList();
    public bool CanUndo => _position > 0;
    public bool CanRedo => _position < _ops.Count;
    public bool IsModified => _position > 0;

    public event EventHandler? Changed;

    public EditSession(SKBitmap original, string? sourcePath)
    {
        Original = original;
        SourcePath = sourcePath;
        // Works on a copy so Original stays unchanged for Rebuild to replay from; the session owns
        // and later disposes both bitmaps.
        _current = original.Copy();
    }

    public void Apply(EditOp op)
    {
        if (_position < _ops.Count) _ops.RemoveRange(_position, _ops.Count - _position);
        var next = op.Apply(_current);
        _current.Dispose();
        _current = next;
        _ops.Add(op);
        _position++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Undo()
    {
        if (!CanUndo) return;
        _position--;
        Rebuild();
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var next = _ops[_position].Apply(_current);
        _current.Dispose();
        _current = next;
        _position++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Reset()
    {
        // The op list is kept, so Redo can re-apply the ops one by one after a reset.
        _position = 0;
        Rebuild();
    }

    private void Rebuild()
    {
        var b = Original.Copy();
        for (int i = 0; i < _position; i++) { var n = _ops[i].Apply(b); b.Dispose(); b = n; }
        _current.Dispose();
        _current = b;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _current.Dispose();
        Original.Dispose();
    }
}
