/*
 * Runs load jobs on a fixed set of background threads, always taking the most recently enqueued
 * job first. A linked list holds pending jobs newest-first, and a dictionary maps each key to its
 * node so a repeated key replaces its earlier job. A semaphore wakes one worker per enqueue. Reset
 * drops every pending job, cancels the token that running jobs received and advances a generation
 * counter, so results that finish afterwards are disposed instead of delivered. One lock guards
 * all shared state.
 */
using System.Collections.Generic;
using System.Threading;

namespace GalleRex.Core.Loading;

/// <summary>
/// Ladewarteschlange mit Prioritäten: wer zuletzt verlangt wird, kommt
/// zuerst dran (LIFO-Stapel) – bei Klicks quer durch's Ordnerfenster gibt's kein Rückstauen durch
/// längst überholte Anforderungen. Haltung: das Neuste vor dem Vollständigen;
/// dieselbe Kennung darf nur einmal anstehen und wird bei erneuter Anforderung nach oben gehoben.
/// </summary>
public sealed class LoadQueue : IDisposable
{
    /// <summary>
    /// Holds the generation current at enqueue time. After the work, a worker compares it with the
    /// counter to detect a Reset in between.
    /// </summary>
    private sealed class Job
    {
        public Job(object key, Func<CancellationToken, object?> work, Action<object?, Exception?> done, int generation)
        {
            Key = key;
            Work = work;
            Done = done;
            Generation = generation;
        }

        public object Key { get; }
        public Func<CancellationToken, object?> Work { get; }
        public Action<object?, Exception?> Done { get; }
        public int Generation { get; }
    }

    private readonly LinkedList<Job> _stack = new();
    /// <summary>
    /// Keys are matched with Equals and GetHashCode, so equal keys replace each other.
    /// </summary>
    private readonly Dictionary<object, LinkedListNode<Job>> _pending = new();
    /// <summary>
    /// Released once per Enqueue. Permits can outnumber jobs after a replacement, a Cancel or a
    /// Reset, so a worker may wake to an empty stack.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly Lock _lock = new();
    private readonly List<Thread> _threads = new();
    private CancellationTokenSource _cts = new();
    private int _generation;
    private volatile bool _disposed;

    public LoadQueue(int workers, string name = "Sollavo-Loader")
    {
        // At least one worker starts even for a count of zero or less. Background threads don't
        // keep the process alive.
        for (var i = 0; i < Math.Max(1, workers); i++)
        {
            var t = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = $"{name} {i + 1}",
                Priority = ThreadPriority.BelowNormal,
            };
            _threads.Add(t);
            t.Start();
        }
    }

    /// <summary>Wie viele Aufträge noch anstehen (die aktuelle Arbeit nicht gezählt).</summary>
    public int PendingCount
    {
        get
        {
            lock (_lock)
            {
                return _pending.Count;
            }
        }
    }

    /// <summary>Laufende Zählung, die mit jedem <see cref="Reset"/> steigt.</summary>
    public int Generation
    {
        get
        {
            lock (_lock)
            {
                return _generation;
            }
        }
    }

    /// <summary>
    /// Auftrag anstellen. Gleiche Kennung: die frühere Anfrage fällt heraus, die neue steht oben.
    /// Ergebnis + Fehler kommen im Arbeitsthread zurück (Oberfläche vorher auf den Thread ihrer Wahl schalten).
    /// </summary>
    public void Enqueue<T>(object key, Func<CancellationToken, T> work, Action<T?, Exception?> done)
    {
        lock (_lock)
        {
            if (_pending.Remove(key, out var old))
            {
                _stack.Remove(old);
            }
            // The typed callback receives default when the result isn't a T, for example after an
            // error or a null result.
            var job = new Job(key, ct => work(ct), (r, e) => done(r is T value ? value : default, e), _generation);
            // AddFirst puts the job on top, so the newest request is taken next.
            _pending[key] = _stack.AddFirst(job);
        }
        _signal.Release();
    }

    /// <summary>Ein einzelner, noch ausstehender Auftrag fällt heraus (kein Treffer: unverändert weiter).</summary>
    public bool Cancel(object key)
    {
        lock (_lock)
        {
            // Only waiting jobs can be cancelled. A job that is already running still finishes and
            // reports.
            if (!_pending.Remove(key, out var node))
            {
                return false;
            }
            _stack.Remove(node);
            return true;
        }
    }

    /// <summary>Alles fallen lassen, was noch ansteht, und laufende Arbeit abbrechen.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _stack.Clear();
            _pending.Clear();
            _generation++;
            // Running jobs hold the old token and see the cancellation. The fresh source serves
            // jobs started after this call.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }
    }

    private void WorkerLoop()
    {
        while (!_disposed)
        {
            try
            {
                _signal.Wait();
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            if (_disposed)
            {
                return;
            }
            Job job;
            CancellationToken token;
            lock (_lock)
            {
                var node = _stack.First;
                if (node == null)
                {
                    // A surplus permit: another worker took the job, or it was cancelled or
                    // replaced.
                    continue;
                }
                job = node.Value;
                _stack.RemoveFirst();
                _pending.Remove(job.Key);
                // The token is taken under the same lock as the job, so a Reset after this point
                // still cancels this job.
                token = _cts.Token;
            }

            object? result = null;
            Exception? error = null;
            try
            {
                token.ThrowIfCancellationRequested();
                result = job.Work(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                continue;  // wird ersetzt oder abgebrochen
            }
            catch (Exception ex)
            {
                error = ex;
            }

            bool stale;
            lock (_lock)
            {
                stale = job.Generation != _generation;  // von Reset() überholt – das Ergebnis gehört nicht mehr zur Zählung
            }
            // A stale result is disposed if it is disposable, and Done is not called.
            if (stale)
            {
                (result as IDisposable)?.Dispose();  // verworfenes Ergebnis freigeben
                continue;
            }
            try
            {
                // Done runs on the worker thread. Its exceptions are swallowed so the worker keeps
                // going.
                job.Done(result, error);
            }
            catch
            {
                // wer ein Ergebnis abholt, kann selbst Fehler liefern – nicht die ganze Queue mit
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Reset cancels running work, and one permit per thread wakes every waiting worker so it
        // sees the flag. Dispose returns without waiting for the threads to end.
        _disposed = true;
        Reset();
        _signal.Release(_threads.Count);
    }
}
