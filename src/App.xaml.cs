using System.Windows;

namespace DorroBex;

public partial class App : Application
{
    /// <summary>The first startup argument is the gateway address; then the main window opens.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Settings.CommandLineGateway = e.Args.FirstOrDefault();
        new MainWindow().Show();
    }
}
