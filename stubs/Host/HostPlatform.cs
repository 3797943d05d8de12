// Host stand-in (the phone's part): starts a MAUI app headless on plain net10.0 and does the platform's part.
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using System.Globalization;

namespace JALRONO.Host;

/// <summary>
/// The platform set-up: the UI thread and dispatcher, the Essentials, the app, its handler and MauiContext, its window.
/// Settings (environment): JALRONO_HOST_DIR (the Host's folder, default &lt;temp&gt;/jalrono-host, holding AppData/ and
/// Cache/), JALRONO_HOST_CULTURE (the phone's language and region, default es-CO), and those that HostEssentials reads.
/// </summary>
public sealed class HostPlatform
{
	static long activeRequests;
	static readonly MeterListener httpRequests = CountHttpRequests();

	readonly ConcurrentQueue<string> log = new();
	readonly List<HostQuestion> questions = new();
	int poolFloor = BusyPoolThreads();

	HostPlatform()
	{
		Folder = Path.GetFullPath(Environment.GetEnvironmentVariable("JALRONO_HOST_DIR") ?? Path.Combine(Path.GetTempPath(), "jalrono-host"));
		AppDataDirectory = Directory.CreateDirectory(Path.Combine(Folder, "AppData")).FullName;
		CacheDirectory = Directory.CreateDirectory(Path.Combine(Folder, "Cache")).FullName;
		PreferencesFile = Path.Combine(Folder, "preferences.json");
		AssetsDirectory = AppContext.BaseDirectory;
		WaitLimit = TimeSpan.FromSeconds(30);
		// The phone's language and region: the app's texts, numbers and dates are read and shown in it.
		CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture =
			CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo(Environment.GetEnvironmentVariable("JALRONO_HOST_CULTURE") ?? "es-CO");
		Dispatcher = new HostDispatcher();
		Dispatcher.Error += ex => Say("[crash] " + ex);
	}

	public string Folder { get; }

	/// <summary>FileSystem.AppDataDirectory.</summary>
	public string AppDataDirectory { get; }

	/// <summary>FileSystem.CacheDirectory: where the files that the app makes land.</summary>
	public string CacheDirectory { get; }

	public string PreferencesFile { get; }

	public string AssetsDirectory { get; }

	public TimeSpan WaitLimit { get; set; }

	public HostDispatcher Dispatcher { get; }

	public MauiApp MauiApp { get; private set; } = null!;

	public IMauiContext MauiContext { get; private set; } = null!;

	public Application App { get; private set; } = null!;

	public Window Window => App.Windows[0];

	/// <summary>The dialog or file request that the next console line answers, if any.</summary>
	public HostQuestion? Question
	{
		get { lock (questions) return questions.FirstOrDefault(); }
	}

	/// <summary>
	/// Starts the app the way a phone does: Essentials, dispatcher, <paramref name="createMauiApp"/>, the Application with its
	/// handler, the window from the app's own CreateWindow, then Created and Activated; then waits until the app is idle.
	/// <paramref name="beforeApp"/> runs on the UI thread once the Essentials are in place, before the app is made
	/// (e.g. to set Preferences or register DependencyService stand-ins).
	/// </summary>
	public static HostPlatform Start(Func<MauiApp> createMauiApp, Action<HostPlatform>? beforeApp = null)
	{
		var host = new HostPlatform();
		host.Dispatcher.Invoke(() =>
		{
			DispatcherProvider.SetCurrent(host.Dispatcher);
			HostEssentials.Install(host, createMauiApp.Method.DeclaringType?.Assembly.GetName().Name ?? "App");
			beforeApp?.Invoke(host);
			host.MauiApp = createMauiApp();
			host.MauiContext = new MauiContext(new HostServices(host.MauiApp.Services, host));
			host.App = (Application)host.MauiApp.Services.GetRequiredService<IApplication>();
			host.App.Handler = host.NewHandler();
			// The window and its pages get their handlers as they join the app: adding the window already makes its page
			// appear, and a page without a handler can't show an alert.
			host.App.DescendantAdded += (_, e) => host.GiveHandler(e.Element);
			var window = (Window)((IApplication)host.App).CreateWindow(new ActivationState(host.MauiContext));
			((IWindow)window).Created();
			((IWindow)window).Activated();
			host.Dispatcher.Drained += host.ShowShellContent;
			host.ShowShellContent();
			return 0;
		});
		host.WaitIdle(0);
		return host;
	}

	HostHandler NewHandler() => new(MauiContext, Dispatcher);

	/// <summary>Pages get a handler as they join the window, as on a phone: that enables their alerts and navigation events.</summary>
	void GiveHandler(Element element)
	{
		if (element is Page { Handler: null } or Window { Handler: null })
			element.Handler = NewHandler();
	}

	/// <summary>A Shell creates the page of its current content only when a platform shows it: so does the Host once the UI work is done.</summary>
	void ShowShellContent()
	{
		if (Window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController { Page: null } content })
			content.GetOrCreateContent();
	}

	/// <summary>Runs <paramref name="func"/> on the UI thread.</summary>
	public T Invoke<T>(Func<T> func) => Dispatcher.Invoke(func);

	public void Invoke(Action action) => Dispatcher.Invoke(() => { action(); return 0; });

	/// <summary>
	/// Waits until the app's pending work is done: nothing queued or running on the UI thread, no HTTP request open, no
	/// more thread-pool threads busy than when the app is quiet (a test runner keeps some), all quiet for a short settle
	/// time, or for a second while an async void method begun since <paramref name="asyncVoidsBefore"/> (default: now;
	/// see <see cref="HostDispatcher.AsyncVoids"/>) still waits (for a delay, or for a popup that waits for the user).
	/// False if <see cref="WaitLimit"/> passed first.
	/// </summary>
	public bool WaitIdle(int? asyncVoidsBefore = null)
	{
		int before = asyncVoidsBefore ?? Dispatcher.AsyncVoids;
		var end = DateTime.UtcNow + WaitLimit;
		var quietSince = DateTime.UtcNow;
		for (var now = quietSince; now < end; Thread.Sleep(10), now = DateTime.UtcNow)
		{
			bool working = Dispatcher.HasWork || Interlocked.Read(ref activeRequests) > 0;
			int pool = BusyPoolThreads();
			if (!working && pool < poolFloor)
				poolFloor = pool;
			if (working || pool > poolFloor)
				quietSince = now;
			else if (now - (Dispatcher.LastWork > quietSince ? Dispatcher.LastWork : quietSince)
				>= TimeSpan.FromMilliseconds(Dispatcher.AsyncVoids <= before || Question is not null ? 80 : 1000))
				return true;
		}
		poolFloor = Math.Max(poolFloor, BusyPoolThreads());
		return false;
	}

	/// <summary>Thread-pool threads busy now, but the calling thread.</summary>
	static int BusyPoolThreads()
	{
		ThreadPool.GetMaxThreads(out var max, out _);
		ThreadPool.GetAvailableThreads(out var available, out _);
		return max - available - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
	}

	/// <summary>Prints a line at the console with the next output (what the app sent outside: links, calls, shares, prints).</summary>
	public void Say(string line) => log.Enqueue(line);

	/// <summary>The lines said since the last call.</summary>
	public string TakeLog()
	{
		var lines = new List<string>();
		while (log.TryDequeue(out var line))
			lines.Add(line);
		return string.Join("", lines.Select(l => l + "\n"));
	}

	/// <summary>Asks at the console for one of <paramref name="choices"/>: the answer is its number or its text.</summary>
	public Task<T> Choose<T>(string text, IReadOnlyList<string> choices, Func<int, T> result)
	{
		var lines = string.Join("\n", choices.Select((c, i) => $"  {i + 1}) {c}"));
		return Ask<T>($"{text}\n{lines}\n  answer with a number", answer =>
		{
			int i = int.TryParse(answer, out var n) ? n - 1 : choices.ToList().FindIndex(c => string.Equals(c, answer, StringComparison.OrdinalIgnoreCase));
			return i >= 0 && i < choices.Count ? (true, result(i)) : (false, default!);
		});
	}

	/// <summary>Asks at the console for a line of text; "!cancel" gives null.</summary>
	public Task<string?> AskText(string text) => Ask<string?>(text, answer => (true, answer == "!cancel" ? null : answer));

	/// <summary>Asks at the console for the path of a file; an empty line gives null.</summary>
	public Task<FileResult?> AskFile(string text) =>
		Ask<FileResult?>($"FILE: {text}\n  type the path of a file, or an empty line to cancel", answer =>
			answer.Length == 0 ? (true, null)
			: File.Exists(answer) ? (true, new FileResult(Path.GetFullPath(answer)))
			: (false, null));

	Task<T> Ask<T>(string text, Func<string, (bool Ok, T Value)> parse)
	{
		var done = new TaskCompletionSource<T>();
		var question = new HostQuestion(text, answer =>
		{
			var (ok, value) = parse(answer.Trim());
			if (ok)
				done.SetResult(value);
			return ok;
		});
		lock (questions)
			questions.Add(question);
		return done.Task;
	}

	/// <summary>Gives <paramref name="line"/> to the pending question; false (and the question stays) if it is no valid answer.</summary>
	public bool Answer(string line)
	{
		var question = Question ?? throw new InvalidOperationException("Nothing is asked.");
		if (!question.Answer(line))
			return false;
		lock (questions)
			questions.Remove(question);
		return true;
	}

	static MeterListener CountHttpRequests()
	{
		var listener = new MeterListener
		{
			InstrumentPublished = (instrument, l) =>
			{
				if (instrument.Meter.Name == "System.Net.Http" && instrument.Name == "http.client.active_requests")
					l.EnableMeasurementEvents(instrument);
			},
		};
		listener.SetMeasurementEventCallback<long>((_, change, _, _) => Interlocked.Add(ref activeRequests, change));
		listener.Start();
		return listener;
	}
}

/// <summary>A dialog or file request waiting at the console: its text, and what takes the answer.</summary>
public sealed class HostQuestion(string text, Func<string, bool> answer)
{
	public string Text { get; } = text;

	internal Func<string, bool> Answer { get; } = answer;
}
