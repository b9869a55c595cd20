using CommunityToolkit.Maui.Media;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Services;
using Caldarix.MathEditor.ViewModels;
using System.Net.Http;
using ILibraryService = Caldarix.MathEditor.Contracts.ILibraryService;

namespace Caldarix.MathEditor;

public static class ServiceExtensions
{
    public static IServiceCollection RegisterServices(this IServiceCollection services)
    {
        services.AddSingleton(new HttpClient()
        {
            BaseAddress = new Uri("https://auth.example")
        });
        services.AddSingleton<IDeviceInfoService, DeviceInfoService>();
        services.AddSingleton<INotProCountService, NotProCountService>();
        services.AddSingleton<ILibraryService, LibraryService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IExceptionLoggingService, ExceptionLoggingService>();
#if ANDROID
        services.AddSingleton<ISpeechToText>(SpeechToText.Default);
        services.AddSingleton<IFirebaseAnalyticsService, FirebaseAnalyticsService>();
#endif
        return services;
    }

	public static IServiceCollection RegisterViewModels(this IServiceCollection services)
	{
		services.AddTransient<LibraryPageViewModel>();
		return services;
	}
}
