/*
 * Chooses one of three startup paths from the command-line arguments. It can run as an update
 * helper that exits with the installer's result code, or write a package self-check report as
 * indented JSON and quit. Otherwise it loops: it makes sure a session exists, shows the main
 * window, shows the billing notice until it is accepted, and waits for the window to close. If the
 * window asks for a new sign-in, the loop reloads settings and goes round again. The update signal
 * from StartupSignal is invoked once a window is on screen.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Jalvavel.Subtitle;

public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        if (UpdateInstaller.IsHelperRequest(e.Args))
        {
            // Keeps the process alive while no window exists, until Shutdown(code) passes the
            // installer's result out as the exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var code = await UpdateInstaller.ApplyAsync(e.Args);
            Shutdown(code);
            return;
        }
        DesktopShell.Initialize("example.subtitle.JalvavelSubtitle");
        base.OnStartup(e);
        var updateStarted = UpdateInstaller.StartupSignal(e.Args);
        var settings = SettingsStore.Load();
        Loc.Language = settings.UiLanguage;
        // The check needs exactly two arguments, the flag and the path the report is written to.
        if (e.Args.Length == 2 && e.Args[0] == "--verify-package")
        {
            var window = new MainWindow(settings);
            var texts = new Dictionary<string, string>();
            foreach (var language in Loc.SupportedLanguages)
            {
                // Each supported language is switched in turn to read its "app_name" text.
                // Loc.Language is left on the last one, which is harmless because the app shuts
                // down right after.
                Loc.Language = language;
                texts[language] = Loc.T("app_name");
            }
            File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new { runtime = typeof(object).Assembly.Location, windowStyle = window.WindowStyle.ToString(), resizeMode = window.ResizeMode.ToString(), iconLoaded = window.Icon is not null, shell = DesktopShell.ReadState(window), resources = texts }, new JsonSerializerOptions { WriteIndented = true }));
            Shutdown();
            return;
        }
        // Closing the login dialog or the main window must not end the app between loop passes, so
        // only the explicit Shutdown calls below do.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        while (true)
        {
            if (!await EnsureLoginAsync(settings, updateStarted))
            {
                Shutdown();
                return;
            }
            var window = new MainWindow(settings);
            MainWindow = window;
            var completed = new TaskCompletionSource();
            // The loop awaits this task instead of blocking, so the dispatcher keeps running while
            // the window is open.
            window.Closed += (_, _) => completed.TrySetResult();
            window.Show();
            updateStarted();
            if (e.Args.Contains("--update-failed"))
                ErrorWindow.Show(window, Loc.T("update_failed"));
            if (!settings.BillingNoticeAccepted)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = Loc.T("billing_notice"), TextWrapping = TextWrapping.Wrap, FontSize = 15 });
                var dialog = DialogSurface.Create(window, Loc.T("billing_title"), panel, 520);
                var ok = new Button { Content = Loc.T("understood"), Margin = new Thickness(0, 20, 0, 0) };
                ok.Click += (_, _) => { settings.BillingNoticeAccepted = true; SettingsStore.Save(settings); dialog.DialogResult = true; };
                panel.Children.Add(ok);
                // If the notice is dismissed without pressing the button, the main window closes.
                // The awaited task then completes, and the app exits unless a new sign-in was
                // requested.
                if (dialog.ShowDialog() != true) window.Close();
            }
            if (settings.BillingNoticeAccepted && e.Args.Contains("--demo")) window.StartDemo();
            await completed.Task;
            if (!window.ReloginRequested)
            {
                Shutdown();
                return;
            }
            // Reread from disk so the next EnsureLoginAsync uses what was stored during the
            // session rather than this stale copy.
            settings = SettingsStore.Load();
        }
    }

    /// <summary>
    /// A stored token that passes the status check skips the login dialog; the new expiry is only
    /// set in memory. Any failure, whether an expired session, a rate limit or a network error,
    /// clears and saves the token before the dialog opens. Returns true only when the dialog closes
    /// with a true result.
    /// </summary>
    private static async Task<bool> EnsureLoginAsync(AppSettings settings, Action updateStarted)
    {
        if (!string.IsNullOrEmpty(settings.SessionToken))
        {
            try
            {
                var status = await AccountClient.StatusAsync(settings.SessionToken);
                settings.SessionExpiresAt = status.ExpiresAt;
                return true;
            }
            catch
            {
                settings.SessionToken = "";
                settings.SessionExpiresAt = 0;
                SettingsStore.Save(settings);
            }
        }
        var login = new LoginWindow(settings);
        login.Loaded += (_, _) => updateStarted();
        return login.ShowDialog() == true;
    }
}
