/*
 * Hosts the caption window: it starts either a live capture session or a demo, and routes their
 * transcript, translation, failure and audio-level callbacks onto the UI thread through Dispatch,
 * which drops callbacks from runs that have ended. Each run bumps `generation`, and StopAsync
 * bumps it again, so late events from an old run are ignored. The incoming text goes into
 * `displayDocument`, whose entry lists are pushed to the original pane and to one CaptionLane per
 * target language. The `busy`, `active`, `demo`, `closing` and `closed` flags decide which actions
 * are allowed. Window-size changes switch between compact and full density, and a timer rechecks
 * the account every minute, which can end in a forced re-login that closes the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Jalvavel.Subtitle;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
  private bool compactLayout;

  private AppSettings settings;
  private CaptionSession? session;
  private CancellationTokenSource? active;
  private Task? demoTask;
  /// <summary>
  /// `busy` is true while a start, stop or update is in progress and blocks the other actions.
  /// `closing` marks a close already underway. `closed` is set only once cleanup has finished, and
  /// after that queued callbacks and account checks do nothing.
  /// </summary>
  private bool demo, busy, errorShown, closing, closed;
  /// <summary>
  /// Run counter compared against the value captured by Dispatch, so that only callbacks from the
  /// current run reach the UI.
  /// </summary>
  private int generation;
  private CaptionDocument displayDocument;
  /// <summary>
  /// Holds the live document while a demo borrows `displayDocument`, and is put back by StopAsync.
  /// </summary>
  private CaptionDocument? savedDemoDocument;
  private bool checkingAccount;
  private readonly AudioPeakWindow audioPeaks = new();
  /// <summary>
  /// Runs only between a start and ResetAudioMeter. It redraws the meter every 100 ms so the peak
  /// can decay between audio callbacks.
  /// </summary>
  private readonly DispatcherTimer meterTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

  private void InitializeAudioMeter()
  {
    meterTimer.Tick += (_, _) => UpdateAudioMeter();
    UpdateAudioMeter();
  }

  /// <summary>
  /// `capturedAt` is taken on the capture thread before dispatch, so the peak window ages each
  /// sample by when it was captured, not when the UI got it.
  /// </summary>
  private void ReadAudioLevel(float level, long capturedAt)
  {
    audioPeaks.Add(level, capturedAt);
    UpdateAudioMeter();
  }

  private void UpdateAudioMeter()
  {
    var peak = audioPeaks.Read(Environment.TickCount64);
    LevelMeter.Value = peak;
    var decibels = AudioPeakWindow.Decibels(peak);
    var rounded = Math.Round(decibels);
    // A result that rounds to zero from below, such as −0.4 dB, becomes −0.0, which would format
    // as "-0". Replacing it with 0 shows "0". Silence (negative infinity) is shown as "−∞".
    var value = double.IsNegativeInfinity(decibels) ? "−∞" : (rounded == 0 ? 0 : rounded).ToString("0", CultureInfo.InvariantCulture);
    PeakLevelText.Text = string.Format(Loc.T("audio_peak_value"), value);
    LevelMeter.ToolTip = PeakLevelText.ToolTip = Loc.T("audio_peak_tooltip");
  }

  private void ResetAudioMeter()
  {
    meterTimer.Stop();
    audioPeaks.Clear();
    UpdateAudioMeter();
  }

  public bool IsCompactLayout => compactLayout;
  public Thickness LanePadding => new(IsCompactLayout ? 9 : 17);
  public Thickness LaneMargin => IsCompactLayout ? new(0, 0, 6, 6) : new(0, 0, 10, 10);
  public Thickness LaneHeadingMargin => new(0, 0, 0, IsCompactLayout ? 4 : 13);
  public double LaneMinimumHeight => IsCompactLayout ? 68 : 154;

  /// <summary>
  /// Returns early when the density has not changed, because UpdateColumns calls this on every size
  /// change and would otherwise raise the binding notifications and restyle the controls each time.
  /// </summary>
  private void UpdateDensity(bool compact)
  {
    if (compactLayout == compact) return;
    compactLayout = compact;
    // The lane template reads these properties through bindings, so raising their names is what
    // makes existing lanes pick up the new padding, margins and heights.
    foreach (var n in new[] { nameof(IsCompactLayout), nameof(LanePadding), nameof(LaneMargin), nameof(LaneHeadingMargin), nameof(LaneMinimumHeight), nameof(CaptionFontSize) })
      PropertyChanged?.Invoke(this, new(n));
    VersionText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    AppTitle.FontSize = compact ? 17 : 19;
    TitlePanel.Margin = new(0, 0, 0, compact ? 7 : 14);
    ToolbarPanel.Margin = new(0, 0, 0, compact ? 5 : 14);
    foreach (var b in TitleActions.Children.OfType<Button>())
    {
      b.Padding = compact ? new(7, 4, 7, 4) : new(10, 6, 10, 6);
      b.FontSize = compact ? 11 : 13;
    }
    foreach (var b in new[] { MinimizeButton, CloseButton })
    {
      b.Width = b.Height = compact ? 32 : 36;
      b.Padding = new(0);
    }
    foreach (var c in ToolbarPanel.Children.OfType<Control>())
    {
      c.FontSize = compact ? 11 : 13;
      c.Padding = compact ? new(8, 5, 8, 5) : new(12, 9, 12, 9);
      c.MinHeight = compact ? 29 : 38;
      c.Margin = new(0, 0, compact ? 5 : 8, compact ? 4 : 8);
    }
    SourcePicker.Width = compact ? 170 : 215;
    OriginalPanel.Padding = compact ? new(10, 7, 10, 7) : new(16, 12, 16, 12);
    OriginalPanel.Margin = new(0, 0, 0, compact ? 6 : 12);
    ResizeHint.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    ApplyFramePadding();
  }

  /// <summary>
  /// Minimal mode takes precedence over compact density, and compact takes precedence over the full
  /// padding.
  /// </summary>
  private void ApplyFramePadding()
  {
    WindowFrame.Padding = IsMinimalMode ? new(10)
      : IsCompactLayout ? new(10, 8, 10, 6)
      : new(18, 14, 18, 10);
  }

  public bool IsMinimalMode => settings.MinimalMode;

  /// <summary>
  /// The window opacity is applied through the alpha of each brush, and Window.Opacity stays at 1.
  /// The window background gets opacity², and the caption panels get the alpha that, layered over
  /// that background, adds up to the chosen opacity. For example, 0.5 gives a background of 0.25
  /// (byte 64) and captions of (0.5−0.25)/(1−0.25) ≈ 0.333 (byte 85), and together 1−0.75×0.667 =
  /// 0.5.
  /// </summary>
  private void ApplyPresentation()
  {
    Opacity = 1;
    // The lower limit of .40 keeps 1−opacity² away from zero only when opacity is below 1, and the
    // value 1 is handled on its own in the next line.
    var opacity = Math.Clamp(settings.WindowOpacity, .40, 1);
    var backgroundOpacity = opacity * opacity;
    var captionOpacity = opacity >= 1 ? 1 : (opacity - backgroundOpacity) / (1 - backgroundOpacity);
    Resources["WindowBackground"] = new SolidColorBrush(Color.FromArgb((byte)Math.Round(backgroundOpacity * 255), 16, 19, 26));
    Resources["CaptionBackground"] = new SolidColorBrush(Color.FromArgb((byte)Math.Round(captionOpacity * 255), 25, 29, 38));
    WindowFrame.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(opacity * 255), 59, 66, 81));
    var clearControls = TitleActions.Children.OfType<Control>()
      .Concat(ToolbarPanel.Children.OfType<Control>())
      .Concat([ExitMinimalButton, LevelMeter]);
    foreach (var control in clearControls)
    {
      // Each control's first-seen solid color is cached, so repeated opacity changes scale from
      // that color rather than compounding on the already faded brush. Controls whose background
      // was never a SolidColorBrush are skipped.
      if (!backgroundColors.TryGetValue(control, out var color) && control.Background is SolidColorBrush brush)
        backgroundColors[control] = color = brush.Color;
      if (backgroundColors.ContainsKey(control))
        control.Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(captionOpacity * color.A), color.R, color.G, color.B));
    }
    var visibility = IsMinimalMode ? Visibility.Collapsed : Visibility.Visible;
    TitlePanel.Visibility = ToolbarPanel.Visibility = StatusPanel.Visibility = visibility;
    OriginalPanel.Visibility = IsMinimalMode || settings.ShowOriginal ? Visibility.Visible : Visibility.Collapsed;
    ExitMinimalButton.Content = Loc.T("exit_minimal_mode");
    // The exit button appears only while the pointer is over the window. RevealMinimalExit and
    // HideMinimalExit keep it that way afterward.
    ExitMinimalButton.Visibility = IsMinimalMode && IsMouseOver ? Visibility.Visible : Visibility.Collapsed;
    CaptionScroll.VerticalScrollBarVisibility = IsMinimalMode
      ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Auto;
    UpdatePaneSizes();
    // A caption height of 0 removes the chrome drag strip in minimal mode, and DragMinimalWindow
    // moves the window instead.
    WindowChrome.GetWindowChrome(this).CaptionHeight = IsMinimalMode ? 0 : 48;
    ApplyFramePadding();
    PropertyChanged?.Invoke(this, new(nameof(IsMinimalMode)));
  }

  private void RevealMinimalExit(object sender, System.Windows.Input.MouseEventArgs e)
  { if (IsMinimalMode) ExitMinimalButton.Visibility = Visibility.Visible; }

  private void HideMinimalExit(object sender, System.Windows.Input.MouseEventArgs e)
  { ExitMinimalButton.Visibility = Visibility.Collapsed; }

  private void ExitMinimalMode(object sender, RoutedEventArgs e) => LeaveMinimalMode();

  /// <summary>
  /// Unlike SetMinimalMode, which changes only the in-memory settings, this path also persists
  /// them.
  /// </summary>
  private void LeaveMinimalMode()
  {
    SetMinimalMode(false);
    try { SettingsStore.Save(settings); }
    catch (Exception error) { ShowError("save_failed", error); }
  }

  internal void SetMinimalMode(bool enabled)
  {
    settings.MinimalMode = enabled;
    ApplyPresentation();
  }

  private void MinimalKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
  {
    if (!IsMinimalMode || e.Key != System.Windows.Input.Key.Escape) return;
    LeaveMinimalMode();
    e.Handled = true;
  }

  /// <summary>
  /// Any left press in minimal mode drags the window, except presses that land inside a button,
  /// scrollbar or rich text box, found by walking up from the hit element. The walk uses the
  /// logical parent for elements that are not Visuals, such as text content elements, where the
  /// visual tree has no parent to follow.
  /// </summary>
  private void DragMinimalWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
  {
    if (!IsMinimalMode || e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
    for (var source = e.OriginalSource as DependencyObject; source != null;
      source = source is Visual
        ? VisualTreeHelper.GetParent(source)
        : LogicalTreeHelper.GetParent(source))
    {
      if (source is ButtonBase or ScrollBar or RichTextBox) return;
    }
    try
    {
      DragMove();
      e.Handled = true;
    }
    catch (InvalidOperationException) { /* Left button may already have released. */ }
  }

  public bool ReloginRequested { get; private set; }

  public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

  public double CaptionFontSize => settings.FontSize;
  public double TranslationFontSize => settings.TranslationFontSize;
  public string ScrollLatestLabel => Loc.T("subtitle_scroll_to_bottom");
  /// <summary>
  /// The original pane takes 28% of the scroll area, measured against at least 220 pixels and kept
  /// between 80 and 170. For example, 600 gives 168, and any height up to about 285 gives the floor
  /// of 80.
  /// </summary>
  public double OriginalPaneHeight =>
    Math.Clamp(Math.Max(220, CaptionScroll.ActualHeight) * .28, 80, 170);
  /// <summary>
  /// Depends only on width. UpdateColumns also forces one column for a single lane, which gives the
  /// same row count here.
  /// </summary>
  private int WorkspaceColumns =>
    (ActualWidth > 0 ? ActualWidth : Width) < 820 ? 1 : 2;
  /// <summary>
  /// Splits the height left after the original pane (plus an 8-pixel gap) evenly across the rows of
  /// lanes, minus 6, with 80 as the minimum. For example, a height of 600, the original shown, 3
  /// lanes and 2 columns give 600−176 = 424, spread over ceil(3/2) = 2 rows, for 212−6 = 206.
  /// </summary>
  public double LaneHeight =>
    Math.Max(80, (Math.Max(220, CaptionScroll.ActualHeight) - (settings.ShowOriginal || IsMinimalMode ? OriginalPaneHeight + 8 : 0)) /
      Math.Max(1, (int)Math.Ceiling((double)lanes.Count / WorkspaceColumns)) - 6);

  private void WorkspaceResized(object sender, SizeChangedEventArgs e) => UpdatePaneSizes();

  private void UpdatePaneSizes()
  {
    PropertyChanged?.Invoke(this, new(nameof(OriginalPaneHeight)));
    PropertyChanged?.Invoke(this, new(nameof(LaneHeight)));
  }

  /// <summary>
  /// Below 900 pixels wide or 680 high the window goes compact, so the default 1000×680 stays full
  /// density. Below 820 pixels wide, or with a single lane, the lanes use one column. Before the
  /// window has been laid out, ActualWidth is 0 and the set Width is used instead.
  /// </summary>
  internal void UpdateColumns()
  {
    var width = ActualWidth > 0 ? ActualWidth : Width;
    var height = ActualHeight > 0 ? ActualHeight : Height;
    var columns = width < 820 || lanes.Count == 1 ? 1 : 2;
    UpdateDensity(width < 900 || height < 680);
    UpdatePaneSizes();
    // The UniformGrid exists only after the ItemsControl has generated its panel. Until then this
    // is null and only density and sizes are updated, which is why Loaded calls this method again.
    var grid = FindVisual<UniformGrid>(LaneItems);
    if (grid != null)
    {
      if (grid.Columns == columns) return;
      grid.Columns = columns;
      // Jumps back to the top when the column count changes, because the content has reflowed.
      CaptionScroll.ScrollToTop();
    }
  }

  /// <summary>
  /// Depth-first search that returns the first descendant of type T, or null when there is none.
  /// </summary>
  private static T? FindVisual<T>(DependencyObject parent) where T : DependencyObject
  {
    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
    {
      var child = VisualTreeHelper.GetChild(parent, i);
      if (child is T match) return match;
      var nested = FindVisual<T>(child);
      if (nested != null) return nested;
    }
    return null;
  }

  private CaptionLane CreateLane(string code) => new(Languages.Get(code))
  {
    Entries = displayDocument.Translations.GetValueOrDefault(code)?.Entries ?? []
  };

  /// <summary>
  /// Width and Height are set before ApplySettings so that UpdateColumns, which falls back to them
  /// before layout, already sees the saved size.
  /// </summary>
  public MainWindow(AppSettings settings)
  {
    this.settings = settings;
    displayDocument = new(settings.TranslationMode, settings.Targets);
    InitializeComponent();
    DesktopShell.Attach(this);
    InitializeAudioMeter();
    Width = settings.Width;
    Height = settings.Height;
    ApplySettings();
    SizeChanged += (_, _) => UpdateColumns();
    Loaded += (_, _) => UpdateColumns();
    Closing += OnClosing;
    accountTimer.Tick += async (_, _) => await CheckAccountAsync();
    // Periodic account checks run only when a session token is present at startup.
    if (!string.IsNullOrEmpty(settings.SessionToken)) accountTimer.Start();
  }
  /// <summary>
  /// Rebuilds everything that depends on the UI language or the target list, including a fresh set
  /// of lanes bound to `displayDocument`. Callers swap `displayDocument` first and then call this,
  /// so the panes show the new document.
  /// </summary>
  private void ApplySettings()
  {
    Loc.Language = settings.UiLanguage;
    Title = AppTitle.Text = Loc.T("app_name");
    VersionText.Text = AppUpdater.DisplayVersion;
    SettingsButton.Content = Loc.T("settings");
    LogoutButton.Content = Loc.T("logout");
    ExportButton.Content = Loc.T("export");
    ResizeHint.Text = Loc.T("resize_hint");
    UpdateAudioMeter();
    OriginalPane.Heading = Loc.T("original");
    OriginalPane.Placeholder = Loc.T("welcome");
    OriginalPane.LatestLabel = ScrollLatestLabel;
    SourcePicker.ItemsSource = new[] { Loc.T("system"), Loc.T("microphone"), Loc.T("both") };
    SourcePicker.SelectedIndex = (int)settings.Source;
    Topmost = settings.Topmost;
    OriginalPanel.Visibility = settings.ShowOriginal ? Visibility.Visible : Visibility.Collapsed;
    PinButton.Content = Loc.T(Topmost ? "pinned" : "pin");
    OriginalButton.Content = Loc.T(settings.ShowOriginal ? "hide_original" : "show_original");
    lanes = settings.Targets.Select(code => new CaptionLane(Languages.Get(code))
    {
      Entries = displayDocument.Translations.GetValueOrDefault(code)?.Entries ?? []
    }).ToList();
    LaneItems.ItemsSource = lanes;
    OriginalPane.Entries = displayDocument.Original.Entries;
    // The per-language dictionaries are cleared together with the lanes they were kept for.
    laneSequences.Clear();
    translationIssues.Clear();
    PropertyChanged?.Invoke(this, new(nameof(CaptionFontSize)));
    PropertyChanged?.Invoke(this, new(nameof(TranslationFontSize)));
    PropertyChanged?.Invoke(this, new(nameof(ScrollLatestLabel)));
    RefreshControls();
    UpdateColumns();
    ApplyPresentation();
  }

  private readonly Dictionary<Control, Color> backgroundColors = new();
  private Dictionary<string, long> laneSequences = new(StringComparer.Ordinal);
  private Dictionary<string, long> translationIssues = new(StringComparer.Ordinal);
  private List<CaptionLane> lanes = new();
  private string[] savedHistory = [];
  private readonly DispatcherTimer accountTimer = new() { Interval = TimeSpan.FromMinutes(1) };

  /// <summary>
  /// The Start button is disabled throughout a demo. A demo is stopped from the settings dialog,
  /// and a live run is stopped with the same button.
  /// </summary>
  private void RefreshControls()
  {
    var running = active != null;
    StartButton.Content = Loc.T(running && !demo ? "stop" : "start");
    StartButton.IsEnabled = !busy && !demo;
    SettingsButton.IsEnabled = !busy;
    SourcePicker.IsEnabled = !running && !busy;
    LogoutButton.IsEnabled = !busy;
    // While a run is active, its status ("connecting", "live", "demo_status", and so on) is set
    // elsewhere and is not overwritten here.
    if (!running) SetStatus("ready");
  }

  private void SetStatus(string key)
  {
    StatusText.Text = Loc.T(key);
    StatusDot.Fill = new SolidColorBrush(key == "live"
      ? Color.FromRgb(91, 207, 160) : key == "demo_status"
      ? Color.FromRgb(242, 166, 92) : Color.FromRgb(143, 154, 173));
  }

  /// <summary>
  /// Acts as a stop when a run is active. Otherwise it confirms the account, resets the document
  /// for the current mode and targets, and starts a new session. Each handler captures
  /// `currentGeneration`, so a later run invalidates them.
  /// </summary>
  private async void ToggleRecording(object sender, RoutedEventArgs e)
  {
    if (active is not null) { await StopAsync(); return; }
    if (!await CheckAccountAsync()) return;
    busy = true;
    demo = false;
    errorShown = false;
    displayDocument = new(settings.TranslationMode, settings.Targets);
    ApplySettings();
    // `active` is set before awaiting the start, so a second click during connecting is treated as
    // a stop request, although StopAsync returns without stopping while `busy` is true.
    var tokenSource = active = new();
    var currentGeneration = ++generation;
    var currentSession = session = new(settings);
    currentSession.TranscriptReceived += value =>
      Dispatch(currentGeneration, () => OnTranscript(value));
    currentSession.TranslationReceived += value =>
      Dispatch(currentGeneration, () => OnTranslation(value));
    currentSession.TranslationFailed += value =>
      Dispatch(currentGeneration, () => OnTranslationIssue(value));
    currentSession.AudioLevel += (_, value) =>
    {
      var capturedAt = Environment.TickCount64;
      Dispatch(currentGeneration, () => ReadAudioLevel(value, capturedAt));
    };
    currentSession.Failed += error =>
      Dispatch(currentGeneration, () => ShowSessionError(error));

    RefreshControls();
    SetStatus("connecting");
    ResetAudioMeter();
    meterTimer.Start();
    try
    {
      await currentSession.StartAsync(tokenSource.Token);
      SetStatus("live");
    }
    catch (Exception error)
    {
      // A failed start is undone completely: the session is disposed and the token is released, so
      // the next click starts cleanly. The service's error codes are mapped to message keys, and
      // any other failure is shown as a connection failure.
      await currentSession.DisposeAsync();
      session = null;
      active = null;
      tokenSource.Dispose();
      ResetAudioMeter();
      busy = false;
      RefreshControls();
      ShowError(error.Message == "QUOTA_EXCEEDED"
        ? "quota_exceeded"
        : error.Message == "LANGUAGE_UNSUPPORTED"
          ? "language_unavailable"
          : error.Message == "TRANSLATION_MODE_UNAVAILABLE"
            ? "subtitle_translation_mode_unavailable" : "connection_failed", error);
    }
    finally
    {
      busy = false;
      RefreshControls();
    }
  }

  /// <summary>
  /// Callbacks arrive on other threads and are queued onto the dispatcher. A callback is dropped if
  /// the window has closed, or if another run has started or a stop has finished by the time it
  /// runs.
  /// </summary>
  private void Dispatch(int expectedGeneration, Action action)
  {
    if (Dispatcher.HasShutdownStarted || closed) return;
    Dispatcher.BeginInvoke(() =>
    {
      if (!closed && expectedGeneration == generation) action();
    });
  }

  /// <summary>
  /// A TRANSLATION_FAILED error keeps the session running and marks it degraded. Any other error
  /// stops the run. `errorShown` limits the dialog to one per run, and ToggleRecording resets it.
  /// An expired session then forces a re-login without revoking the token.
  /// </summary>
  private async void ShowSessionError(Exception error)
  {
    if (busy || active == null) return;
    var translation = error.Message == "TRANSLATION_FAILED";
    if (!translation) await StopAsync();
    if (!errorShown)
    {
      errorShown = true;
      ShowError(error.Message == "QUOTA_EXCEEDED" ? "quota_exceeded"
        : error.Message == "SESSION_EXPIRED" ? "session_expired"
        : translation ? "translation_failed" : "connection_failed", error);
    }
    if (error.Message == "SESSION_EXPIRED") await RequestReloginAsync(false);
    if (translation) SetStatus("translation_degraded");
  }

  private void ShowError(string key, Exception? error)
  {
    ErrorWindow.Show(this, Loc.T(key), error);
  }

  /// <summary>
  /// Allowed only when idle, signed in and with the billing notice accepted. The live document is
  /// saved in `savedDemoDocument`, and the demo writes into a fresh realtime document until
  /// StopAsync restores the saved one.
  /// </summary>
  public void StartDemo()
  {
    if (active != null || busy || string.IsNullOrEmpty(settings.SessionToken)
      || !settings.BillingNoticeAccepted)
      return;
    savedDemoDocument = displayDocument;
    displayDocument = new(TranslationMode.Realtime, settings.Targets);
    ApplySettings();
    demo = true;
    active = new();
    var currentGeneration = ++generation;
    demoTask = DemoSession.RunAsync(settings.Targets,
      transcript => Dispatch(currentGeneration, () => OnTranscript(transcript)),
      update => Dispatch(currentGeneration, () => OnTranslation(update)), active.Token);
    RefreshControls();
    SetStatus("demo_status");
  }
  /// <summary>
  /// Does nothing while already busy or idle. A demo is stopped by cancelling its token and
  /// awaiting its task. A live session is stopped and its history is kept in `savedHistory` for
  /// export, even when the stop fails.
  /// </summary>
  private async Task StopAsync()
  {
    if (busy || active == null) return;
    busy = true;
    RefreshControls();
    SetStatus("stopping");
    try
    {
      if (demo)
      {
        active.Cancel();
        if (demoTask != null)
          try { await demoTask; } catch (OperationCanceledException) { }
      }
      else if (session != null)
      {
        try { await session.StopAsync(); }
        finally { savedHistory = session.History.ToArray(); }
      }
    }
    catch (Exception error) { ShowError("stop_failed", error); }
    finally
    {
      // Awaiting an empty Background-priority job lets the callbacks already queued at normal
      // priority run first, while they still match the current generation. Output that arrived
      // just before the stop is therefore shown, and the increment below then discards anything
      // later.
      await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
      if (demo && savedDemoDocument != null)
      {
        displayDocument = savedDemoDocument;
        savedDemoDocument = null;
        ApplySettings();
      }
      generation++;
      session = null;
      active.Dispose();
      active = null;
      demoTask = null;
      demo = busy = false;
      ResetAudioMeter();
      RefreshControls();
    }
  }

  internal void OnTranscript(Transcript transcript)
  {
    // The original pane is reassigned only when the document reports a change.
    if (displayDocument.Transcript(transcript))
      OriginalPane.Entries = displayDocument.Original.Entries;
  }

  internal void OnTranslation(TranslationUpdate update)
  {
    if (!displayDocument.Translation(update)) return;
    var lane = lanes.FirstOrDefault(l => l.Language.Code == update.Language);
    if (lane != null)
      lane.Entries = displayDocument.Translations[update.Language].Entries;
    // The status is updated only for a live run that is not stopping: it shows "live" when there
    // are no recorded failures and degraded otherwise.
    if (active != null && !demo && !busy)
      SetStatus(displayDocument.Failures.Count == 0 ? "live" : "translation_degraded");
  }

  private void OnTranslationIssue(TranslationIssue issue)
  {
    if (displayDocument.Failure(issue) && displayDocument.Failures.Count > 0)
      SetStatus("translation_degraded");
  }

  /// <summary>
  /// `SettingsChanged` applies updates while the dialog is open. A full ApplySettings runs only
  /// when the UI language or the target list changes, because that rebuilds the lanes. Other
  /// changes refresh presentation and font bindings only.
  /// </summary>
  private async void OpenSettings(object sender, RoutedEventArgs e)
  {
    var running = active != null;
    var dialog = new SettingsWindow(settings, running, demo, false) { Owner = this };
    dialog.SettingsChanged += updated =>
    {
      var languageChanged = settings.UiLanguage != updated.UiLanguage
        || !settings.Targets.AsSpan().SequenceEqual(updated.Targets.AsSpan());
      settings = updated;
      if (languageChanged) ApplySettings(); else
      {
        ApplyPresentation();
        PropertyChanged?.Invoke(this, new(nameof(CaptionFontSize)));
        PropertyChanged?.Invoke(this, new(nameof(TranslationFontSize)));
      }
    };
    var saved = dialog.ShowDialog();
    // An update is installed only when nothing is running or busy, and a successful launch closes
    // the window. A demo request toggles the demo and returns without taking the dialog result.
    if (dialog.UpdateRequested is { } package)
    {
      if (active != null || busy) return;
      busy = true;
      RefreshControls();
      try
      {
        await UpdateInstaller.LaunchAsync(package);
        busy = false;
        Close();
      }
      catch (Exception error)
      {
        busy = false;
        RefreshControls();
        ShowError("update_failed", error);
      }
      return;
    }
    if (dialog.DemoRequested)
    {
      if (demo) await StopAsync(); else StartDemo();
      return;
    }
    if (saved == true) settings = dialog.Result;
    ApplyPresentation();
  }

  /// <summary>
  /// Returns true when the server confirms the token, and records its expiry. The `checkingAccount`
  /// guard stops the start button and the timer from checking at the same time. On any failure it
  /// cancels the run, polls every 50 ms until a stop already in progress ends, stops, reports the
  /// problem, then forces a re-login and returns false.
  /// </summary>
  private async Task<bool> CheckAccountAsync()
  {
    if (checkingAccount || closed || closing) return false;
    checkingAccount = true;
    try
    {
      if (string.IsNullOrEmpty(settings.SessionToken))
        throw new InvalidOperationException("SESSION_EXPIRED");
      var status = await AccountClient.StatusAsync(settings.SessionToken);
      settings.SessionExpiresAt = status.ExpiresAt;
      return true;
    }
    catch (Exception error)
    {
      active?.Cancel();
      while (busy && !closed) await Task.Delay(50);
      if (closed) return false;
      await StopAsync();
      ErrorWindow.Show(this,
        Loc.T(error.Message == "SESSION_EXPIRED" ? "session_expired" : "account_unavailable"),
        null);
      await RequestReloginAsync(false);
      return false;
    }
    finally { checkingAccount = false; }
  }

  private async void Logout(object sender, RoutedEventArgs e)
  {
    await RequestReloginAsync(true);
  }

  /// <summary>
  /// Runs once, because `ReloginRequested` stays set. A server-side logout is attempted only when
  /// `revoke` is true, which is the logout button. Either way the local token is cleared and saved
  /// before the window closes.
  /// </summary>
  private async Task RequestReloginAsync(bool revoke)
  {
    if (ReloginRequested || closing || closed) return;
    ReloginRequested = true;
    accountTimer.Stop();
    await StopAsync();
    if (revoke && settings.SessionToken.Length > 0)
      try { await AccountClient.LogoutAsync(settings.SessionToken); } catch { /* local logout still proceeds */ }
    settings.SessionToken = "";
    settings.SessionExpiresAt = 0;
    SettingsStore.Save(settings);
    Close();
  }

  /// <summary>
  /// The picker items are in the same order as the AudioSource values, so the index converts
  /// directly. An index of −1 (no selection) is ignored.
  /// </summary>
  private void ChangeSource(object sender, SelectionChangedEventArgs e)
  { if (SourcePicker.SelectedIndex >= 0) settings.Source = (AudioSource)SourcePicker.SelectedIndex; }
  private void ToggleTopmost(object sender, RoutedEventArgs e)
  { settings.Topmost = Topmost = !Topmost; PinButton.Content = Loc.T(Topmost ? "pinned" : "pin"); }
  private void ToggleOriginal(object sender, RoutedEventArgs e)
  {
    settings.ShowOriginal = !settings.ShowOriginal;
    UpdatePaneSizes();
    OriginalPanel.Visibility = settings.ShowOriginal ? Visibility.Visible : Visibility.Collapsed;
    OriginalButton.Content = Loc.T(settings.ShowOriginal ? "hide_original" : "show_original");
  }
  private void SmallerFont(object sender, RoutedEventArgs e) => ResizeFont(-2);
  private void LargerFont(object sender, RoutedEventArgs e) => ResizeFont(2);
  /// <summary>
  /// Both caption sizes move by 2 and are each kept within 16–40. For example, 39 + 2 gives 40, and
  /// 16 − 2 stays at 16.
  /// </summary>
  private void ResizeFont(int delta)
  {
    settings.FontSize = Math.Clamp(settings.FontSize + delta, 16, 40);
    settings.TranslationFontSize = Math.Clamp(settings.TranslationFontSize + delta, 16, 40);
    PropertyChanged?.Invoke(this, new(nameof(TranslationFontSize)));
    PropertyChanged?.Invoke(this, new(nameof(CaptionFontSize)));
  }
  private void MinimizeWindow(object sender, RoutedEventArgs e)
  { WindowState = WindowState.Minimized; }

  private void CloseWindow(object sender, RoutedEventArgs e) => Close();

  private void ExportHistory(object sender, RoutedEventArgs e)
  {
    // Takes a snapshot from the running session, or the history kept from the last stopped one.
    // Demo output is never exported.
    string[] history = demo ? [] : session?.History.ToArray() ?? savedHistory;
    if (history.Length == 0)
    {
      ErrorWindow.Show(this, Loc.T("no_history"), null);
      return;
    }
    var panel = new StackPanel();
    panel.Children.Add(new TextBlock { Text = Loc.T("export_folder"), Margin = new(0, 0, 0, 8) });
    var input = new TextBox { Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), MinWidth = 350 };
    panel.Children.Add(input);
    panel.Children.Add(new TextBlock { Text = Loc.T("export_help"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 16) });
    var dialog = DialogSurface.Create(this, Loc.T("export"), panel, 540);

    var actions = new UniformGrid { Columns = 2 };
    var cancel = new Button { Content = Loc.T("cancel"), IsCancel = true };
    cancel.Click += (_, _) => dialog.Close();
    var exportHistory = new Button
    {
      Content = Loc.T("export"), IsDefault = true,
      Background = new SolidColorBrush(Color.FromRgb(199, 70, 11))
    };
    exportHistory.Click += (_, _) =>
    {
      try
      {
        // The file name includes the time down to milliseconds, and CreateNew makes the export
        // fail rather than overwrite an existing file. On any error the dialog stays open and
        // shows the failure.
        var folder = Path.GetFullPath(input.Text.Trim());
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException();
        var path = Path.Combine(folder, $"JalvavelSubtitle-{DateTime.Now:yyyyMMdd-HHmmssfff}.txt");
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        using var writer = new StreamWriter(stream);
        foreach (var item in history) writer.WriteLine(item);
        dialog.DialogResult = true;
      }
      catch (Exception error) { ErrorWindow.Show(dialog, Loc.T("export_failed"), error); }
    };
    actions.Children.Add(cancel);
    actions.Children.Add(exportHistory);
    panel.Children.Add(actions);
    dialog.ShowDialog();
  }

  /// <summary>
  /// The first close request is cancelled so that the run can be stopped and the size and settings
  /// saved asynchronously. After `closed` is set, a queued Close runs and this handler lets it
  /// through. Requests that arrive while closing or busy are cancelled and ignored.
  /// </summary>
  private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
  {
    if (closed) return;
    e.Cancel = true;
    if (closing || busy) return;
    closing = true;
    accountTimer.Stop();
    await StopAsync();
    // RestoreBounds keeps the normal size when the window is minimized or maximized. Width and
    // Height are the fallback when it is empty.
    settings.Width = RestoreBounds.Width > 0 ? RestoreBounds.Width : Width;
    settings.Height = RestoreBounds.Height > 0 ? RestoreBounds.Height : Height;
    try { SettingsStore.Save(settings); } catch (Exception error) { ShowError("save_failed", error); }
    closed = true;
    Dispatcher.BeginInvoke(Close);
  }
}
