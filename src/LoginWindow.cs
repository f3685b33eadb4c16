/*
 * Presents the borderless sign-in window. A language picker relabels every control in place. The
 * sign-in button validates input and calls the account service; on success it saves the session
 * token, expiry and username to settings and closes with a positive dialog result. A working flag,
 * shared by the click handler and the relabeling routine, blocks overlapping attempts and selects
 * the busy button text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace Jalvavel.Subtitle;

public sealed class LoginWindow : Window {
  private readonly AppSettings settings;
  private readonly StackPanel body = new() { Margin = new Thickness(28) };
  private readonly TextBox username = new();
  private readonly PasswordBox password = new();
  private readonly Button login = new() { IsDefault = true, Background = new SolidColorBrush(Color.FromRgb(199, 70, 11)) };
  private readonly TextBlock heading = new() { FontSize = 23, FontWeight = FontWeights.SemiBold };
  private readonly TextBlock intro = new() { TextWrapping = TextWrapping.Wrap };
  private readonly TextBlock userLabel = new();
  private readonly TextBlock passwordLabel = new();
  private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray };
  /// <summary>
  /// True while a sign-in request is in flight; it guards re-entry and picks the busy label.
  /// </summary>
  private bool working;

  public LoginWindow(AppSettings settings) {
    this.settings = settings;
    Width = 510;
    SizeToContent = SizeToContent.Height;
    MaxHeight = SystemParameters.WorkArea.Height - 30;
    WindowStyle = WindowStyle.None;
    ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    Background = new SolidColorBrush(Color.FromRgb(16, 19, 26));
    Foreground = Brushes.WhiteSmoke;
    FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
    FontSize = 14;
    Icon = DesktopShell.WindowIcon;
    // The top 70 pixels become a drag area, so the close button and language picker opt back into
    // hit testing.
    WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 70, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0) });

    var header = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 18) };
    var close = new Button { Content = "×", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(10, 4, 10, 4) };
    close.Click += (_, _) => Close();
    WindowChrome.SetIsHitTestVisibleInChrome(close, true);
    DockPanel.SetDock(close, Dock.Right);
    header.Children.Add(close);
    var languages = new ComboBox { Width = 112, Margin = new Thickness(0, 0, 10, 0), DisplayMemberPath = "Name", SelectedValuePath = "Code", VerticalAlignment = VerticalAlignment.Center, ItemsSource = new[] { new Language("zh", "简体中文"), new Language("en", "English"), new Language("ja", "日本語") } };
    WindowChrome.SetIsHitTestVisibleInChrome(languages, true);
    System.Windows.Automation.AutomationProperties.SetName(languages, Loc.T("ui_language"));
    // This is set before the selection handler is attached, so showing the current language does
    // not write it back to settings.
    languages.SelectedValue = Loc.Language;
    // Updates both the stored preference and the live lookup language, then relabels every control
    // at once.
    languages.SelectionChanged += (_, _) => { settings.UiLanguage = Loc.Language = (string)languages.SelectedValue; ApplyLanguage(); };
    DockPanel.SetDock(languages, Dock.Right);
    header.Children.Add(languages);
    var branding = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    var mark = new Image { Source = (ImageSource)FindResource("AppIcon"), Width = 32, Height = 32, Margin = new Thickness(0, 0, 9, 0) };
    mark.Clip = new RectangleGeometry(new Rect(0, 0, 32, 32), 7, 7);
    heading.FontSize = 20;
    heading.VerticalAlignment = VerticalAlignment.Center;
    branding.Children.Add(mark);
    branding.Children.Add(heading);
    header.Children.Add(branding);
    body.Children.Add(header);

    foreach (var element in new FrameworkElement[] { intro, userLabel, username, passwordLabel, password, state, login }) {
      element.Margin = new Thickness(0, 8, 0, 8);
      body.Children.Add(element);
    }
    // Only the username is prefilled; the password is never restored.
    username.Text = settings.LastUsername;
    login.Click += Login;
    Closing += (_, _) => password.Clear();
    Content = new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.DimGray, Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body } };
    ApplyLanguage();
    DesktopShell.Attach(this);
  }

  /// <summary>
  /// This is rerun whenever working changes, because the button text depends on that flag as well
  /// as on the language.
  /// </summary>
  private void ApplyLanguage() {
    Title = heading.Text = Loc.T("app_name");
    intro.Text = Loc.T("slogan");
    userLabel.Text = Loc.T("username");
    passwordLabel.Text = Loc.T("password");
    login.Content = Loc.T(working ? "signing_in" : "login");
  }

  private async void Login(object sender, RoutedEventArgs e) {
    // Enter also fires this handler through IsDefault, so a second press during a request is
    // ignored here as well as by the disabled button.
    if (working) return;
    // Whitespace-only usernames are rejected, but any non-empty password passes, including one
    // made of spaces.
    if (string.IsNullOrWhiteSpace(username.Text) || password.Password.Length == 0) {
      state.Text = Loc.T("login_required");
      return;
    }
    working = true;
    login.IsEnabled = false;
    state.Text = "";
    ApplyLanguage();
    try {
      var session = await AccountClient.LoginAsync(username.Text.Trim(), password.Password);
      // If the window was closed while awaiting, the new session is logged out, any failure of
      // that logout is ignored, and nothing is saved.
      if (!IsVisible) {
        try { await AccountClient.LogoutAsync(session.Token); } catch { }
        return;
      }
      settings.SessionToken = session.Token;
      settings.SessionExpiresAt = session.ExpiresAt;
      settings.LastUsername = session.User.Username;
      SettingsStore.Save(settings);
      // Setting DialogResult closes the window and reports success to the code that opened it.
      DialogResult = true;
    } catch (Exception exception) {
      // The service message "SESSION_EXPIRED" is reported as wrong credentials, and any other
      // failure shows a generic unavailable message; nothing is shown once the window is gone.
      if (IsVisible)
        ErrorWindow.Show(this, Loc.T(exception.Message == "SESSION_EXPIRED" ? "invalid_login" : "account_unavailable"));
    } finally {
      working = false;
      // The password is cleared on every outcome, so a failed attempt must be retyped.
      password.Clear();
      login.IsEnabled = true;
      ApplyLanguage();
    }
  }
}
