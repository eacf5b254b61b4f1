/*
 * The load queue's order, replacement, cancel and reset; the language table read from a
 * strings.json the test writes. L is process-wide, so its test runs apart from the others.
 */
using System.Collections.Concurrent;
using GalleRex.Core.Loading;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Tests;

public class LoadQueueTests
{
    [Fact]
    public void NewestJobRunsFirstAndARepeatedKeyReplacesTheOldJob()
    {
        using var q = new LoadQueue(1);
        using var gate = new ManualResetEventSlim();
        var order = new ConcurrentQueue<string>();
        using var finished = new CountdownEvent(3);
        void Done(string? r, Exception? e) { order.Enqueue(r ?? e!.Message); finished.Signal(); }
        q.Enqueue("busy", _ => { gate.Wait(); return "busy"; }, Done);
        Assert.True(SpinWait.SpinUntil(() => q.PendingCount == 0, 5000));
        q.Enqueue("a", _ => "a-old", Done);
        q.Enqueue<string>("b", _ => throw new InvalidOperationException("b failed"), Done);
        q.Enqueue("c", _ => "c", Done);
        q.Enqueue("a", _ => "a", Done);
        Assert.True(q.Cancel("c"));
        Assert.False(q.Cancel("c"));
        gate.Set();
        Assert.True(finished.Wait(5000));
        Assert.Equal(["busy", "a", "b failed"], order);
    }

    private sealed class Result : IDisposable { public bool Disposed; public void Dispose() => Disposed = true; }

    [Fact]
    public void ResetDropsTheResultOfRunningWork()
    {
        using var q = new LoadQueue(1);
        using var started = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        var result = new Result();
        bool delivered = false;
        q.Enqueue("x", _ => { started.Set(); gate.Wait(); return result; }, (_, _) => delivered = true);
        Assert.True(started.Wait(5000));
        q.Reset();
        gate.Set();
        Assert.True(SpinWait.SpinUntil(() => result.Disposed, 5000));
        Assert.False(delivered);
        Assert.Equal(1, q.Generation);
    }
}

[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true), Collection(nameof(LanguageTests))]
public class LanguageTests
{
    [Fact]
    public void TranslatesFromTheLoadedTableAndFallsBackToGerman()
    {
        var path = TestFiles.Write(TestFiles.Dir(), "strings.json", """
            { "Hallo": { "en": "Hello", "fr": "" }, "MB": { "en": "MiB" }, "Seite {0}": { "en": "Page {0}" } }
            """u8.ToArray());
        int changed = 0;
        void Count() => changed++;
        L.Changed += Count;
        try
        {
            L.Load(path);
            L.SetLanguage(L.English);
            Assert.Equal(("Hello", " MiB ", "Page 3", "Unbekannt"), (L.T("Hallo"), L.T(" MB "), L.F("Seite {0}", 3), L.T("Unbekannt")));
            L.SetLanguage(L.French);
            Assert.Equal(("Hallo", "fr-CH"), (L.T("Hallo"), L.Culture.Name));   // empty text: German
            L.SetLanguage("xx");
            Assert.Equal(L.Auto, L.Setting);
            Assert.Equal(L.English, L.Resolve(L.Auto, "es"));
            Assert.Equal(3, changed);
        }
        finally
        {
            L.Changed -= Count;
            L.SetLanguage(L.German);
        }
        Assert.Equal("Hallo", L.T("Hallo"));
    }
}
