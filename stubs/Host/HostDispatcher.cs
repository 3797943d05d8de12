// Host stand-in (the phone's part): the one UI thread, its dispatcher, timers and synchronization context.
using Microsoft.Maui.Dispatching;

namespace JALRONO.Host;

/// <summary>
/// The Host's UI thread: a queue of work run one item at a time, delayed work for DispatchDelayed and timers, and a
/// count of the app's async void methods still running (commands, event handlers), so the console knows when the app is idle.
/// </summary>
public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
	readonly object gate = new();
	readonly Queue<Action> queue = new();
	readonly List<(DateTime Due, Action Work)> delayed = new();
	readonly Thread thread;
	bool busy;
	int asyncVoids;

	/// <summary>Runs on the UI thread each time its queue runs empty, as a platform's layout pass would.</summary>
	public event Action? Drained;

	/// <summary>Gets what an item of work threw (on a phone the app would crash).</summary>
	public event Action<Exception>? Error;

	public HostDispatcher()
	{
		thread = new Thread(Loop) { IsBackground = true, Name = "Host UI" };
		thread.Start();
	}

	public bool IsDispatchRequired => Thread.CurrentThread != thread;

	public bool Dispatch(Action action)
	{
		lock (gate) { queue.Enqueue(action); Monitor.PulseAll(gate); }
		return true;
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		lock (gate)
		{
			var due = DateTime.UtcNow + delay;
			int i = delayed.FindIndex(d => d.Due > due);
			delayed.Insert(i < 0 ? delayed.Count : i, (due, action));
			Monitor.PulseAll(gate);
		}
		return true;
	}

	public IDispatcherTimer CreateTimer() => new Timer(this);

	public IDispatcher? GetForCurrentThread() => this;

	/// <summary>True while work is queued or running on the UI thread.</summary>
	public bool HasWork
	{
		get { lock (gate) return queue.Count > 0 || busy; }
	}

	bool HasQueued()
	{
		lock (gate) return queue.Count > 0;
	}

	/// <summary>When the last item of work ended.</summary>
	public DateTime LastWork { get; private set; } = DateTime.UtcNow;

	/// <summary>How many async void methods of the app (commands, event handlers) are still running.</summary>
	public int AsyncVoids => Volatile.Read(ref asyncVoids);

	/// <summary>Runs <paramref name="func"/> on the UI thread and returns its result (its exception is thrown here).</summary>
	public T Invoke<T>(Func<T> func)
	{
		if (!IsDispatchRequired)
			return func();
		var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		Dispatch(() =>
		{
			try { done.SetResult(func()); }
			catch (Exception ex) { done.SetException(ex); }
		});
		return done.Task.GetAwaiter().GetResult();
	}

	void Loop()
	{
		SynchronizationContext.SetSynchronizationContext(new Context(this));
		while (true)
		{
			Action work;
			lock (gate)
			{
				busy = false;
				while (true)
				{
					var now = DateTime.UtcNow;
					while (delayed.Count > 0 && delayed[0].Due <= now)
					{
						queue.Enqueue(delayed[0].Work);
						delayed.RemoveAt(0);
					}
					if (queue.Count > 0)
						break;
					if (delayed.Count == 0)
						Monitor.Wait(gate);
					else
						Monitor.Wait(gate, delayed[0].Due - now);
				}
				work = queue.Dequeue();
				busy = true;
			}
			try
			{
				work();
				if (Drained is not null && !HasQueued())
					Drained();
			}
			catch (Exception ex) { Error?.Invoke(ex); }
			LastWork = DateTime.UtcNow;
		}
	}

	sealed class Context(HostDispatcher owner) : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object? state) => owner.Dispatch(() => d(state));

		public override void Send(SendOrPostCallback d, object? state) => owner.Invoke(() => { d(state); return 0; });

		public override void OperationStarted() => Interlocked.Increment(ref owner.asyncVoids);

		public override void OperationCompleted() => Interlocked.Decrement(ref owner.asyncVoids);

		public override SynchronizationContext CreateCopy() => this;
	}

	sealed class Timer(HostDispatcher owner) : IDispatcherTimer
	{
		int run;

		public TimeSpan Interval { get; set; }

		public bool IsRepeating { get; set; } = true;

		public bool IsRunning { get; private set; }

		public event EventHandler? Tick;

		public void Start()
		{
			IsRunning = true;
			Schedule(++run);
		}

		public void Stop()
		{
			IsRunning = false;
			run++;
		}

		void Schedule(int id) => owner.DispatchDelayed(Interval, () =>
		{
			if (!IsRunning || id != run)
				return;
			if (!IsRepeating)
				IsRunning = false;
			Tick?.Invoke(this, EventArgs.Empty);
			if (IsRunning && IsRepeating && id == run)
				Schedule(id);
		});
	}
}
