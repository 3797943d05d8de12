// Host stand-in (the phone's part): the handler of the Application, the Window and each page, and its MauiContext's services with the console dialogs.
using Microsoft.Maui.Controls.Internals;

namespace JALRONO.Host;

/// <summary>
/// A handler with no platform view: it carries the MauiContext, and answers a NavigationPage's request to show a new
/// stack at once (the console shows whatever is on top), which lets the page fire its Appearing and Navigated events.
/// </summary>
sealed class HostHandler(IMauiContext context, IDispatcher dispatcher) : IViewHandler
{
	public IElement? VirtualView { get; private set; }

	IView? IViewHandler.VirtualView => VirtualView as IView;

	public IMauiContext? MauiContext { get; private set; } = context;

	public object? PlatformView => null;

	public object? ContainerView => null;

	public bool HasContainer { get; set; }

	public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

	public void SetVirtualView(IElement view) => VirtualView = view;

	public void UpdateValue(string property) { }

	public void Invoke(string command, object? args = null)
	{
		if (command == nameof(IStackNavigation.RequestNavigation) && VirtualView is IStackNavigation stack && args is NavigationRequest request)
			dispatcher.Dispatch(() => stack.NavigationFinished(request.NavigationStack));
	}

	public void DisconnectHandler()
	{
		var view = VirtualView;
		VirtualView = null;
		if (view is Element element && element.Handler == this)
			element.Handler = null;
	}

	public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;

	public void PlatformArrange(Rect frame) { }
}

/// <summary>The app's services plus the keyed dialog services that MAUI's AlertManager looks up in the MauiContext.</summary>
sealed class HostServices(IServiceProvider app, HostPlatform host) : IServiceProvider, IKeyedServiceProvider
{
	public object? GetService(Type serviceType) => app.GetService(serviceType);

	public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
	{
		"Microsoft.Maui.Controls.DisplayAlert" when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) => new Func<Page, AlertArguments, Task<bool>>(Alert),
		"Microsoft.Maui.Controls.DisplayActionSheet" when serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>) => new Func<Page, ActionSheetArguments, Task<string>>(ActionSheet),
		"Microsoft.Maui.Controls.DisplayPrompt" when serviceType == typeof(Func<Page, PromptArguments, Task<string>>) => new Func<Page, PromptArguments, Task<string>>(Prompt),
		_ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
	};

	public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
		GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No keyed service {serviceType} '{serviceKey}'.");

	Task<bool> Alert(Page page, AlertArguments a)
	{
		string[] choices = a.Accept is null ? [a.Cancel] : [a.Accept, a.Cancel];
		return host.Choose($"ALERT: {a.Title}\n{a.Message}", choices, answer => answer == 0 && a.Accept is not null);
	}

	Task<string> ActionSheet(Page page, ActionSheetArguments a)
	{
		var choices = (a.Buttons ?? []).Append(a.Destruction).Append(a.Cancel).Where(b => b is not null).ToArray();
		return host.Choose($"ACTION SHEET: {a.Title}", choices, answer => choices[answer]);
	}

	Task<string> Prompt(Page page, PromptArguments a) =>
		host.AskText($"PROMPT: {a.Title}\n{a.Message}"
			+ (string.IsNullOrEmpty(a.Placeholder) ? "" : $" [{a.Placeholder}]")
			+ (string.IsNullOrEmpty(a.InitialValue) ? "" : $" (now: {a.InitialValue})")
			+ $"\n  type the text for \"{a.Accept}\", or !cancel for \"{a.Cancel}\"")!;
}
