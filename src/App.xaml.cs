/*
 * Builds a generic host whose container supplies the main window, its view model and four
 * singleton services. When the WPF application starts, it starts that host, resolves the window
 * from it and shows it. On exit it stops the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Windows;

namespace SCORMandXapiTester
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static IHost AppHost { get; private set; }

        public App()
        {
            AppHost = Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton<MainWindow>();
                    // The view model is registered as transient, but MainWindow is a singleton, so
                    // the one window receives its view model only once, when it is constructed.
                    services.AddTransient<ViewModels.MainViewModel>();
                    services.AddSingleton<Services.LocalServerManager>();
                    services.AddSingleton<Services.CourseManager>();
                    services.AddSingleton<Services.TrackingSession>();
                    services.AddSingleton<Services.ScormInteropService>();
                })
                .Build();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            await AppHost.StartAsync();
            
            var mainWindow = AppHost.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();

            base.OnStartup(e);
        }

        protected override async void OnExit(ExitEventArgs e)
        {
            await AppHost.StopAsync();
            base.OnExit(e);
        }
    }
}
