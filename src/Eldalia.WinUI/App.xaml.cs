namespace Eldalia.WinUI;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The start: builds the services through <see cref="ServiceRegistration"/>, then creates and
/// shows the main window, whose <see cref="Views.ShellView"/> runs the startup.
/// </summary>
public partial class App : Application
{
    public App()
    {
        this.InitializeComponent();
    }

    public static IServiceProvider Services { get; private set; } = null!;

    public static Window MainWindow { get; private set; } = null!;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var services = new ServiceCollection();
        ServiceRegistration.Register(services);
        Services = services.BuildServiceProvider();

        MainWindow = new MainWindow();
        MainWindow.Activate();
    }
}
