// Stand-in for the device: the UI thread's message loop and the dispatcher MAUI gets over it.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace WelbeLix.DeviceHost;

/// <summary>
/// One thread that runs posted work in order. It counts the async void handlers still running,
/// the delayed dispatches not yet due and the HTTP requests in flight, so the host can tell when
/// the app has nothing left to do.
/// </summary>
public sealed class Loop : SynchronizationContext, IDisposable
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private readonly IDisposable httpWatch;
    private int operations, timers, requests, running;

    public Loop()
    {
        thread = new Thread(Pump) { IsBackground = true, Name = "device main thread" };
        thread.Start();
        httpWatch = DiagnosticListener.AllListeners.Subscribe(new HttpWatch(this));
    }

    public bool IsLoopThread => Thread.CurrentThread == thread;

    /// <summary>Exceptions that escaped the app's handlers, as a crash report would show them.</summary>
    public ConcurrentQueue<Exception> Crashes { get; } = new();

    private void Pump()
    {
        SetSynchronizationContext(this);
        foreach (var work in queue.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref running);
            try { work(); }
            catch (Exception e) { Crashes.Enqueue(e); }
            finally { Interlocked.Decrement(ref running); }
        }
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        if (!queue.IsAddingCompleted) queue.Add(() => d(state));
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsLoopThread) d(state);
        else Invoke(() => { d(state); return 0; });
    }

    public override SynchronizationContext CreateCopy() => this;
    public override void OperationStarted() => Interlocked.Increment(ref operations);
    public override void OperationCompleted() => Interlocked.Decrement(ref operations);

    /// <summary>Runs work on the loop thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (IsLoopThread) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void PostDelayed(TimeSpan delay, Action action)
    {
        Interlocked.Increment(ref timers);
        Task.Delay(delay).ContinueWith(_ => Post(_ =>
        {
            Interlocked.Decrement(ref timers);
            action();
        }, null));
    }

    /// <summary>
    /// Waits until nothing is queued, running, due or in flight, and no handler is running but
    /// those waiting on an alert; a short quiet spell must hold before it counts.
    /// </summary>
    public void Settle(Func<int> waitingOnAlerts, TimeSpan limit)
    {
        var watch = Stopwatch.StartNew();
        var quiet = 0;
        while (watch.Elapsed < limit && quiet < 3)
        {
            var idle = queue.Count == 0 && Volatile.Read(ref running) == 0 && Volatile.Read(ref timers) == 0
                       && Volatile.Read(ref requests) == 0 && Volatile.Read(ref operations) <= waitingOnAlerts();
            quiet = idle ? quiet + 1 : 0;
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        httpWatch.Dispose();
        queue.CompleteAdding();
    }

    /// <summary>Counts HttpClient requests between their start and stop events.</summary>
    private sealed class HttpWatch(Loop loop) : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this, name => name.StartsWith("System.Net.Http.HttpRequestOut"));
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key.EndsWith(".Start")) Interlocked.Increment(ref loop.requests);
            else if (e.Key.EndsWith(".Stop")) Interlocked.Decrement(ref loop.requests);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}

public sealed class LoopDispatcher(Loop loop) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => !loop.IsLoopThread;

    public bool Dispatch(Action action)
    {
        loop.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        loop.PostDelayed(delay, action);
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The device stand-in has no dispatcher timers.");

    public IDispatcher GetForCurrentThread() => this;
}
