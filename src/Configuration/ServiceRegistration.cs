/*
 * Registers the app's services, view models and windows with the dependency injection container as
 * an extension on IServiceCollection. Singleton services are created once and shared by everything
 * that injects them. View models and windows are transient, so each resolve builds a new one.
 * ApiService gets a typed HttpClient that uses ApiConfig.BaseUrl and sends its requests through
 * AuthDelegatingHandler.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.Utils;
using WorkSessionTracker.Desktop.ViewModels;
using WorkSessionTracker.Desktop.Views;

namespace WorkSessionTracker.Desktop.Configuration
{
    public static class ServiceRegistration
    {
        public static void RegisterServices(this IServiceCollection services)
        {
            // Services
            services.AddSingleton<IdleDetectionService>();
            services.AddSingleton<ActivityTrackingService>();
            services.AddSingleton<UserSessionService>();
            // AddHttpMessageHandler resolves this handler from the container, so it must be
            // registered here; transient lets each handler pipeline the client factory builds get
            // its own instance.
            services.AddTransient<AuthDelegatingHandler>();
            // AddHttpClient registers ApiService itself as transient, so it needs no separate
            // registration.
            services.AddHttpClient<ApiService>(client =>
            {
                // The Uri constructor throws if BaseUrl is not a valid absolute URI, and this runs
                // when the client is created.
                client.BaseAddress = new Uri(ApiConfig.BaseUrl);
            }).AddHttpMessageHandler<AuthDelegatingHandler>();
            services.AddSingleton<SignalRService>();
            services.AddSingleton<ChatSignalRService>();
            services.AddSingleton<RingtoneService>();
            services.AddSingleton<IdleWarningService>();
            services.AddSingleton<NavigationService>();
            
            // ViewModels
            services.AddTransient<LoginViewModel>();
            services.AddTransient<MainViewModel>();
            services.AddTransient<TodaySessionViewsModel>();
            services.AddTransient<TaskManagementViewModel>();  
            services.AddTransient<AnnouncementsViewModel>();
            services.AddTransient<RemoteTaskStatusViewModel>();
            services.AddTransient<DashboardViewModel>();
            services.AddTransient<ShellViewModel>();
            services.AddTransient<RustDeskViewModel>();
            services.AddTransient<TeamPanelViewModel>();
            services.AddTransient<ChatPanelViewModel>();
            services.AddTransient<CallViewModel>();
            
            // Views
            services.AddTransient<MainWindow>();
            services.AddTransient<LoginWindow>();
            services.AddTransient<TodaySessionWindow>();
            services.AddTransient<TaskManagementWindow>();  
            services.AddTransient<AnnouncementsWindow>();
            services.AddTransient<ShellWindow>();
        }
    }
}
