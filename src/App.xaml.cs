using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WorkSessionTracker.Desktop.Configuration;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop;

public partial class App : Application
{
    /// <summary>
    /// The container every window and view model is resolved from; set before the first window.
    /// </summary>
    public static IHost? AppHost { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // appsettings.json sits beside the executable, whatever folder the app is started from.
        AppHost = Host.CreateDefaultBuilder(e.Args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices(services => services.RegisterServices())
            .Build();

        // Read before anything resolves ApiService or opens a hub, which both use the address.
        var config = AppHost.Services.GetRequiredService<IConfiguration>();
        ApiConfig.BaseUrl = config["Api:BaseUrl"] ?? ApiConfig.BaseUrl;
        DeviceConfig.IsOfficeComputer = config.GetValue("Device:IsOfficeComputer", DeviceConfig.IsOfficeComputer);

        await AppHost.StartAsync();
        AppHost.Services.GetRequiredService<ActivityTrackingService>().Start();
        AppHost.Services.GetRequiredService<NavigationService>().ShowLoginWindow();
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        if (AppHost is not null)
            await AppHost.StopAsync();
        base.OnExit(e);
    }
}
