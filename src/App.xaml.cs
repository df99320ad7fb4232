/*
 * Sets up the database once in the static constructor. Then it shows the login dialog and opens
 * the main window only after a successful login, passing on the user, token and expiry.
 */
using System.Windows;
using GradeManagerWpf.Database;

namespace GradeManagerWpf;

public partial class App : Application
{
    static App()
    {
        DatabaseManager.InitializeDatabase();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Keeps the app running when the login dialog closes, before any main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        LoginWindow loginWindow = new LoginWindow();

        bool? loginResult = loginWindow.ShowDialog();

        if (loginResult != true)
        {
            Shutdown();
            return;
        }

        MainWindow mainWindow = new MainWindow(
            loginWindow.CurrentUser,
            loginWindow.Token,
            loginWindow.ExpiresAt
        );

        MainWindow = mainWindow;
        // From here on, closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
    }
}
