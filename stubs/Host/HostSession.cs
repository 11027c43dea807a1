// Host stand-in: does the part of the MAUI platform host that the app needs to run here, and no more.
// It installs Preferences, SecureStorage and a dispatcher, starts the app through MauiProgram, creates
// its window, prints the page as numbered lines and carries out typed commands on it.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace SelsaLin.Host;

public sealed class HostSession
{
	readonly HostContext context = new();
	readonly TextWriter output;

	public Application App { get; }
	public Window Window { get; }
	public MainPage Page => (MainPage)Window.Page!;

	public HostSession(string dataDirectory, TextWriter output)
	{
		this.output = output;
		Install(typeof(Preferences), new FileStore(Path.Combine(dataDirectory, "preferences.json")));
		Install(typeof(SecureStorage), new FileStore(Path.Combine(dataDirectory, "secure-storage.json")));
		SynchronizationContext.SetSynchronizationContext(context);
		DispatcherProvider.SetCurrent(context);
		var mauiApp = MauiProgram.CreateMauiApp();
		App = (Application)mauiApp.Services.GetRequiredService<IApplication>();
		Window = (Window)((IApplication)App).CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
		output.WriteLine($"window: {Window.Title}, {Window.Width} x {Window.Height}, UserAppTheme {App.UserAppTheme}");
	}

	// The platform's defaults are set through an internal SetDefault, hence reflection.
	static void Install(Type type, object implementation) =>
		type.GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

	/// <summary>
	/// Carries out one command, lets the page's async work finish and prints the page; false on quit.
	/// </summary>
	public bool Execute(string line)
	{
		var parts = line.Trim().Split(' ', 3);
		View? Element() => int.TryParse(parts.ElementAtOrDefault(1), out var n) ? VisibleElements().ElementAtOrDefault(n - 1) : null;
		switch (parts[0], Element())
		{
			case ("quit", _):
				return false;
			case ("activate", _):
				((IWindow)Window).Activated();
				break;
			case ("resume", _):
				((IWindow)Window).Resumed();
				break;
			case ("type", InputView input):
				input.Text = parts.ElementAtOrDefault(2)?.Replace("\\n", "\n") ?? "";
				break;
			case ("tap", Button button):
				button.SendClicked();
				break;
			case ("pick", Picker picker) when int.TryParse(parts.ElementAtOrDefault(2), out var index):
				picker.SelectedIndex = index;
				break;
			case ("show", _) or ("", _):
				break;
			default:
				output.WriteLine($"? {line.Trim()}  (type N text, tap N, pick N I, activate, resume, show, quit)");
				return true;
		}
		Settle();
		Print();
		return true;
	}

	/// <summary>
	/// Runs the work posted to the host's thread until no async handler of the app is left running.
	/// </summary>
	public void Settle(Task? task = null) => context.Settle(task);

	public IEnumerable<View> VisibleElements() => Walk(Page);

	static IEnumerable<View> Walk(Element element)
	{
		if (element is VisualElement { IsVisible: false }) yield break;
		if (element is Label or InputView or Picker or Button) yield return (View)element;
		foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
			foreach (var view in Walk(child))
				yield return view;
	}

	public void Print()
	{
		output.WriteLine("----");
		var number = 0;
		foreach (var view in VisibleElements())
			output.WriteLine($"{++number,3}  " + view switch
			{
				Label label => label.Text,
				Entry { IsPassword: true } entry => $"[{entry.Placeholder}] {new string('*', entry.Text?.Length ?? 0)}",
				InputView input => $"[{input.Placeholder}] {input.Text?.Replace("\n", "\\n")}",
				Picker picker => $"<{picker.Title}> " + string.Join(" | ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? $"({i}) *{item}*" : $"({i}) {item}")),
				Button button => $"(( {button.Text} ))",
				_ => ""
			});
	}

	/// <summary>
	/// The host's own thread: posted work runs there one item at a time, and async void handlers are counted.
	/// </summary>
	sealed class HostContext : SynchronizationContext, IDispatcher, IDispatcherProvider
	{
		readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = [];
		readonly Thread thread = Thread.CurrentThread;
		int operations;

		public override void Post(SendOrPostCallback callback, object? state) => queue.Add((callback, state));

		public override void Send(SendOrPostCallback callback, object? state)
		{
			if (Thread.CurrentThread != thread) throw new InvalidOperationException("Send is only allowed on the host's thread.");
			callback(state);
		}

		public override SynchronizationContext CreateCopy() => this;

		public override void OperationStarted() => Interlocked.Increment(ref operations);

		public override void OperationCompleted() => Interlocked.Decrement(ref operations);

		public void Settle(Task? task)
		{
			while (Volatile.Read(ref operations) > 0 || queue.Count > 0 || task is { IsCompleted: false })
			{
				if (!queue.TryTake(out var work, TimeSpan.FromMinutes(2))) throw new TimeoutException("The page's work did not finish.");
				work.Callback(work.State);
			}
			task?.GetAwaiter().GetResult();
		}

		public bool IsDispatchRequired => Thread.CurrentThread != thread;

		public bool Dispatch(Action action)
		{
			Post(_ => action(), null);
			return true;
		}

		public bool DispatchDelayed(TimeSpan delay, Action action)
		{
			Task.Delay(delay).ContinueWith(_ => Dispatch(action));
			return true;
		}

		public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The host stand-in has no timers.");

		public IDispatcher? GetForCurrentThread() => this;
	}
}
