// Stands in for the Android main looper: the device's one UI thread, its SynchronizationContext, and MAUI's dispatcher and timers on it.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Dispatching;

namespace Caldarix.Stubs;

public static class UiLoop
{
	static readonly BlockingCollection<Action> queue = [];
	static readonly Thread thread = new(Loop) { IsBackground = true, Name = "UI loop" };

	static UiLoop() => thread.Start();

	public static IDispatcher Dispatcher { get; } = new LoopDispatcher();
	public static bool IsOnLoop => Thread.CurrentThread == thread;
	/// <summary>Exceptions nothing caught on the loop (async void handlers); without a subscriber they go to stderr.</summary>
	public static event Action<Exception> UnhandledException;

	static void Loop()
	{
		SynchronizationContext.SetSynchronizationContext(new LoopContext());
		foreach (var work in queue.GetConsumingEnumerable())
		{
			try { work(); }
			catch (Exception e) { if (UnhandledException is { } h) h(e); else Console.Error.WriteLine(e); }
		}
	}

	/// <summary>Queues work on the loop and returns at once.</summary>
	public static void Post(Action work) => queue.Add(work);

	/// <summary>Runs work on the loop and waits for it; its exception is rethrown here.</summary>
	public static void Run(Action work)
	{
		if (IsOnLoop) { work(); return; }
		ExceptionDispatchInfo error = null;
		using var done = new ManualResetEventSlim();
		Post(() =>
		{
			try { work(); }
			catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
			finally { done.Set(); }
		});
		done.Wait();
		error?.Throw();
	}

	public static T Run<T>(Func<T> work)
	{
		T result = default;
		Run(() => { result = work(); });
		return result;
	}

	/// <summary>Starts async work on the loop (its awaits resume there) and waits until it completes.</summary>
	public static void Run(Func<Task> work)
	{
		if (IsOnLoop) throw new InvalidOperationException("Waiting on the UI loop from the UI loop would block it.");
		Run<Task>(work).GetAwaiter().GetResult();
	}

	/// <summary>
	/// Waits until the queue is empty. With a settle time it first lets that much time pass, so that work due
	/// within it (Task.Delay continuations, timers, thread-pool work that posts back) has run too.
	/// </summary>
	public static void Idle(TimeSpan settle = default)
	{
		if (IsOnLoop) throw new InvalidOperationException("Idle is called from outside the UI loop.");
		if (settle > TimeSpan.Zero) Thread.Sleep(settle);
		for (var i = 0; i < 100; i++)
		{
			Run(() => { });
			if (queue.Count == 0) return;
		}
	}

	sealed class LoopContext : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object state) => UiLoop.Post(() => d(state));
		public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));
		public override SynchronizationContext CreateCopy() => this;
	}

	sealed class LoopDispatcher : IDispatcher
	{
		public bool IsDispatchRequired => !IsOnLoop;
		public bool Dispatch(Action action) { Post(action); return true; }

		public bool DispatchDelayed(TimeSpan delay, Action action)
		{
			Task.Delay(delay).ContinueWith(_ => Post(action), TaskScheduler.Default);
			return true;
		}

		public IDispatcherTimer CreateTimer() => new LoopTimer();
	}

	internal sealed class Provider : IDispatcherProvider
	{
		// One device, one UI loop: every thread dispatches to it.
		public IDispatcher GetForCurrentThread() => Dispatcher;
	}

	sealed class LoopTimer : IDispatcherTimer
	{
		Timer timer;
		public TimeSpan Interval { get; set; }
		public bool IsRepeating { get; set; } = true;
		public bool IsRunning { get; private set; }
		public event EventHandler Tick;

		public void Start()
		{
			Stop();
			IsRunning = true;
			var due = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
			timer = new Timer(_ => Post(Fire), null, due, IsRepeating ? due : Timeout.InfiniteTimeSpan);
		}

		public void Stop()
		{
			IsRunning = false;
			timer?.Dispose();
			timer = null;
		}

		void Fire()
		{
			if (!IsRunning) return;
			if (!IsRepeating) Stop();
			Tick?.Invoke(this, EventArgs.Empty);
		}
	}
}
