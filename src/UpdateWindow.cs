/*
 * Builds a modal update dialog in code. It shows the current and new version, optional scrollable
 * notes, a restart notice, and a warning with a disabled install button when installing is not
 * allowed. Install downloads through AppUpdater.DownloadAsync and reports progress into a bar and
 * a percentage. On success the DownloadedUpdate goes into Result and the dialog closes, so
 * ShowDialog returns it; cancelling or closing returns null. Closing also cancels a running
 * download and sets a flag so late callbacks leave the UI alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Jalvavel.Subtitle;

public sealed class UpdateWindow
{
    readonly AppRelease release;
    readonly TextBlock status;
    readonly ProgressBar progress;
    readonly Button install;
    /// <summary>
    /// Non-null only while a download runs; Download uses it to block re-entry and Closing uses it
    /// to cancel.
    /// </summary>
    CancellationTokenSource? downloading;
    bool closed;

    public Window Dialog { get; }
    public DownloadedUpdate? Result { get; private set; }

    public UpdateWindow(Window owner, AppRelease release, bool canInstall)
    {
        this.release = release;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = string.Format(Loc.T("update_versions"), AppUpdater.DisplayVersion, release.Version.ToString(3)),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 12)
        });
        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            stack.Children.Add(new ScrollViewer
            {
                MaxHeight = 240,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new TextBlock { Text = release.Notes, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) }
            });
        }
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("update_restart_notice"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(163, 173, 190)),
            Margin = new Thickness(0, 0, 0, 14)
        });
        if (!canInstall)
        {
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("update_stop_first"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(245, 174, 131)),
                Margin = new Thickness(0, 0, 0, 14)
            });
        }
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        // A maximum of 1 makes progress a fraction from 0 to 1.
        progress = new ProgressBar
        {
            Maximum = 1,
            Height = 6,
            Foreground = new SolidColorBrush(Color.FromRgb(242, 118, 59)),
            Background = new SolidColorBrush(Color.FromRgb(42, 48, 61)),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 14)
        };
        stack.Children.Add(status);
        stack.Children.Add(progress);

        var buttons = new UniformGrid { Columns = 2 };
        var cancel = new Button { Content = Loc.T("cancel"), IsCancel = true, Margin = new Thickness(0, 0, 6, 0) };
        install = new Button { Content = Loc.T("download_install"), IsEnabled = canInstall, Margin = new Thickness(6, 0, 0, 0), Background = new SolidColorBrush(Color.FromRgb(199, 70, 11)) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(install);
        stack.Children.Add(buttons);
        Dialog = DialogSurface.Create(owner, Loc.T("update_available"), stack, 520);
        cancel.Click += (_, _) => Dialog.Close();
        install.Click += Download;
        Dialog.Closing += (_, _) => { closed = true; downloading?.Cancel(); };
    }

    public DownloadedUpdate? ShowDialog()
    {
        Dialog.ShowDialog();
        // Null unless a download finished before the dialog closed.
        return Result;
    }

    async void Download(object sender, RoutedEventArgs e)
    {
        if (downloading != null) return;
        install.IsEnabled = false;
        progress.Visibility = Visibility.Visible;
        status.Text = Loc.T("update_downloading");
        // The same source is stored in the field and disposed when the method ends; the finally
        // block clears the field.
        using var cancellation = downloading = new CancellationTokenSource();
        try
        {
            var reporter = new Progress<double>(value =>
            {
                if (closed) return;
                progress.Value = value;
                // A value of 0.426 shows 42; the clamp keeps out-of-range reports between 0 and
                // 100.
                status.Text = string.Format(Loc.T("update_progress"), Math.Clamp((int)(value * 100), 0, 100));
            });
            var update = await new AppUpdater().DownloadAsync(release, reporter, cancellation.Token);
            // A download that completes after the dialog closed is discarded.
            if (closed) return;
            Result = update;
            Dialog.DialogResult = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // After a failure the UI is reset and install is re-enabled so the user can retry.
            if (closed) return;
            status.Text = "";
            progress.Visibility = Visibility.Collapsed;
            ErrorWindow.Show(Dialog, Loc.T("update_failed"), exception);
            install.IsEnabled = true;
        }
        finally { downloading = null; }
    }
}
