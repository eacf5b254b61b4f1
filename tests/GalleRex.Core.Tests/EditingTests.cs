/*
 * The edit history: ops applied to a drawn picture, undone and redone.
 */
using GalleRex.Core.Editing;
using SkiaSharp;

namespace GalleRex.Core.Tests;

public class EditingTests
{
    [Fact]
    public void UndoRedoReplayTheHistoryAndANewEditDropsTheRedoBranch()
    {
        using var s = new EditSession(TestFiles.Picture(40, 20), null);
        int changes = 0;
        s.Changed += (_, _) => changes++;
        // The steps take 40x20 through 20x40, then a 20x10 crop, then a 10x5 resize.
        s.Apply(new RotateOp(true));                         // 20 x 40, red on the right
        s.Apply(new CropOp(new SKRectI(0, 0, 20, 10)));
        s.Apply(new ResizeOp(10, 5));
        Assert.Equal((10, 5), (s.Current.Width, s.Current.Height));

        s.Undo(); s.Undo();
        // Two undos leave only the rotation.
        Assert.Equal((20, 40), (s.Current.Width, s.Current.Height));
        Assert.Equal(SKColors.Red, s.Current.GetPixel(15, 5));
        Assert.IsType<RotateOp>(Assert.Single(s.ActiveOps));

        s.Redo();
        Assert.Equal((20, 10), (s.Current.Width, s.Current.Height));
        // Applying after an undo discards the redo branch. The active ops become rotate, crop,
        // rotate.
        s.Apply(new RotateOp(false));
        Assert.False(s.CanRedo);
        Assert.Equal(3, s.ActiveOps.Count);
        // Changed fires once per Apply, Undo and Redo: 3 applies + 2 undos + 1 redo + 1 apply = 7.
        Assert.Equal(7, changes);

        s.Reset();
        // Reset returns to the untouched original and clears the modified flag.
        Assert.Equal((40, 20, false), (s.Current.Width, s.Current.Height, s.IsModified));
        Assert.Equal(SKColors.Red, s.Original.GetPixel(0, 0));
    }
}
