// Platform stand-in (the console host): the UI thread's loop, as dispatcher and synchronization context.
using System.Collections.Concurrent;

namespace ConsoleHost;

/// <summary>
/// Runs queued actions in order on one background thread as MAUI's dispatcher and synchronization
/// context. Unlike a platform UI thread, an exception in an action is only written to stderr and
/// the loop continues.
/// </summary>
sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
	readonly BlockingCollection<Action> queue = new();
	readonly Thread thread;
	int pending;
	long done;

	public UiLoop()
	{
		thread = new Thread(() =>
		{
			SetSynchronizationContext(this);
			foreach (var action in queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Console.Error.WriteLine($"UI thread: {e}");
				}
				Interlocked.Increment(ref done);
				Interlocked.Decrement(ref pending);
			}
		}) { IsBackground = true, Name = "UI" };
		thread.Start();
	}

	public bool IsIdle => Volatile.Read(ref pending) == 0;
	public long Done => Interlocked.Read(ref done);
	public bool IsDispatchRequired => Thread.CurrentThread != thread;
	public IDispatcher? GetForCurrentThread() => this;
	public IDispatcherTimer CreateTimer() => new Timer(this);
	public override SynchronizationContext CreateCopy() => this;
	public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

	public bool Dispatch(Action action)
	{
		Interlocked.Increment(ref pending);
		if (queue.TryAdd(action))
			return true;
		Interlocked.Decrement(ref pending);
		return false;
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		Task.Delay(delay).ContinueWith(_ => Dispatch(action));
		return true;
	}

	public Task<T> Invoke<T>(Func<T> func)
	{
		var task = new Task<T>(func, TaskCreationOptions.RunContinuationsAsynchronously);
		if (!Dispatch(task.RunSynchronously))
			throw new ObjectDisposedException("UI thread");
		return task;
	}

	public void Stop()
	{
		queue.CompleteAdding();
		if (IsDispatchRequired)
			thread.Join(2000);
	}

	sealed class Timer(UiLoop loop) : IDispatcherTimer
	{
		System.Threading.Timer? timer;
		public TimeSpan Interval { get; set; }
		public bool IsRepeating { get; set; } = true;
		public bool IsRunning => timer != null;
		public event EventHandler? Tick;

		public void Start()
		{
			Stop();
			timer = new(_ => loop.Dispatch(() =>
			{
				if (!IsRepeating)
					Stop();
				Tick?.Invoke(this, EventArgs.Empty);
			}), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
		}

		public void Stop()
		{
			timer?.Dispose();
			timer = null;
		}
	}
}
