// Stands in for the platform side of the window: a handler that gives the window and its page a MauiContext whose
// services show MAUI's alerts, prompts and action sheets on the device's screen, and finishes stack navigation.
using Caldarix.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace Caldarix.Device;

sealed class ScreenServices(IServiceProvider inner, Phone phone) : IServiceProvider, IKeyedServiceProvider
{
	public object GetService(Type serviceType) => inner.GetService(serviceType);

	public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
	{
		"Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)(async (page, a) =>
			await phone.Show("alert", a.Title, a.Message, a.Accept, a.Cancel) == "yes"),
		"Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)((page, a) =>
			phone.Show("prompt", a.Title, a.Message + (string.IsNullOrEmpty(a.InitialValue) ? "" : $" (default {a.InitialValue})"), a.Accept, a.Cancel)),
		"Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)((page, a) =>
			phone.Show("choose", a.Title, null, [.. a.Buttons, a.Cancel])),
		_ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
	};

	public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
		GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"no service {serviceType} '{serviceKey}'");
}

sealed class ScreenHandler(IMauiContext context) : IViewHandler
{
	public IMauiContext MauiContext { get; private set; } = context;
	public IElement VirtualView { get; private set; }
	public object PlatformView => this;
	public object ContainerView => null;
	public bool HasContainer { get => false; set { } }
	IView IViewHandler.VirtualView => VirtualView as IView;

	public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
	public void SetVirtualView(IElement view) => VirtualView = view;
	public void UpdateValue(string property) { }
	public void DisconnectHandler() => VirtualView = null;
	public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
	public void PlatformArrange(Rect frame) { }

	// A stack navigation request is done at once: the screen shows whatever page is on top.
	public void Invoke(string command, object args = null)
	{
		if (command == nameof(IStackNavigation.RequestNavigation) && VirtualView is IStackNavigation stack && args is NavigationRequest request)
			UiLoop.Post(() => stack.NavigationFinished(request.NavigationStack));
	}
}
