// Host stand-in: the phone's UI thread. One thread runs every dispatched action and await continuation in order.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Indigo.Host;

public sealed class UiDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiDispatcher()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The host stand-in has no timers.");

    /// <summary>Everything runs on this one UI thread, whichever thread asks.</summary>
    public IDispatcher GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

    /// <summary>Runs the function on the UI thread and hands back its result.</summary>
    public Task<T> InvokeAsync<T>(Func<T> function)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { done.SetResult(function()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"UI thread: {ex}");
            }
        }
    }
}
