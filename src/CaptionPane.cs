/*
 * One caption pane: a heading over a read-only rich text box that shows one paragraph per
 * timeline entry, with entries that are not final in a muted colour, or the placeholder when there
 * are none. It follows the newest entry until the reader scrolls up, and then offers a button that
 * jumps back down and resumes following. Lanes pass their window as OwnerWindow, which binds the
 * pane's height and heading margin to the window's lane layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Jalvavel.Subtitle;

public class CaptionPane : UserControl {
  public static readonly DependencyProperty HeadingProperty = Register(nameof(Heading), typeof(string), "", p => p.heading.Text = p.Heading);
  public static readonly DependencyProperty PlaceholderProperty = Register(nameof(Placeholder), typeof(string), "", p => p.Redraw());
  public static readonly DependencyProperty EntriesProperty = Register(nameof(Entries), typeof(IReadOnlyList<CaptionTimeline.Entry>), Array.Empty<CaptionTimeline.Entry>(), p => p.Redraw());
  public static readonly DependencyProperty LatestLabelProperty = Register(nameof(LatestLabel), typeof(string), "", p => p.latest.Content = p.LatestLabel);
  public static readonly DependencyProperty TextFontSizeProperty = Register(nameof(TextFontSize), typeof(double), 22.0, p => p.text.FontSize = Math.Max(1, p.TextFontSize));
  public static readonly DependencyProperty OwnerWindowProperty = Register(nameof(OwnerWindow), typeof(Window), null, p => p.BindToOwner());

  public string Heading { get => (string)GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }
  public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
  public IReadOnlyList<CaptionTimeline.Entry> Entries { get => (IReadOnlyList<CaptionTimeline.Entry>)GetValue(EntriesProperty); set => SetValue(EntriesProperty, value); }
  public string LatestLabel { get => (string)GetValue(LatestLabelProperty); set => SetValue(LatestLabelProperty, value); }
  public double TextFontSize { get => (double)GetValue(TextFontSizeProperty); set => SetValue(TextFontSizeProperty, value); }
  public Window? OwnerWindow { get => (Window?)GetValue(OwnerWindowProperty); set => SetValue(OwnerWindowProperty, value); }

  private static readonly Brush Muted = Frozen(0x8A, 0x94, 0xA8);
  private readonly TextBlock heading = new() { Foreground = Frozen(0xB7, 0xC1, 0xD7), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
  private readonly RichTextBox text = new() {
    IsReadOnly = true, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
    Foreground = Frozen(0xEC, 0xF2, 0xFA), FontSize = 22, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Document = new FlowDocument { PagePadding = new Thickness(0) }
  };
  private readonly Button latest = new() {
    Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
    Margin = new Thickness(0, 0, 14, 6), Padding = new Thickness(8, 3, 8, 3), FontSize = 12,
    Foreground = Frozen(0xC3, 0xCB, 0xD8), Background = Frozen(0x18, 0x1B, 0x22), BorderBrush = Frozen(0x30, 0x38, 0x4A)
  };
  /// <summary>
  /// True while the view sticks to the newest entry; scrolling away from the bottom clears it and
  /// scrolling back, or pressing the button, sets it again.
  /// </summary>
  private bool following = true;

  public CaptionPane() {
    var grid = new Grid();
    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    grid.RowDefinitions.Add(new RowDefinition());
    Grid.SetRow(text, 1);
    Grid.SetRow(latest, 1);
    grid.Children.Add(heading);
    grid.Children.Add(text);
    grid.Children.Add(latest);
    Content = grid;
    latest.Click += (_, _) => { following = true; latest.Visibility = Visibility.Collapsed; text.ScrollToEnd(); };
    text.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(Scrolled));
  }

  /// <summary>
  /// A change in extent or viewport comes from new text or a resize, so it only re-pins the view
  /// while following; a change with neither is the reader scrolling, and decides `following`.
  /// </summary>
  private void Scrolled(object sender, ScrollChangedEventArgs e) {
    if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0) { if (following) text.ScrollToEnd(); }
    else following = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 2;
    latest.Visibility = following ? Visibility.Collapsed : Visibility.Visible;
  }

  private void Redraw() {
    var blocks = text.Document.Blocks;
    blocks.Clear();
    if (Entries is { Count: > 0 } entries)
      foreach (var entry in entries)
        blocks.Add(Line(entry.Text, entry.Final ? null : Muted));
    else if (!string.IsNullOrEmpty(Placeholder))
      blocks.Add(Line(Placeholder, Muted));
    if (following) text.ScrollToEnd();
  }

  private static Paragraph Line(string value, Brush? foreground) {
    var paragraph = new Paragraph(new Run(value)) { Margin = new Thickness(0, 0, 0, 6) };
    if (foreground != null) paragraph.Foreground = foreground;
    return paragraph;
  }

  private void BindToOwner() {
    if (OwnerWindow is not { } window) {
      BindingOperations.ClearBinding(this, HeightProperty);
      BindingOperations.ClearBinding(heading, MarginProperty);
      return;
    }
    SetBinding(HeightProperty, new Binding("LaneHeight") { Source = window });
    heading.SetBinding(MarginProperty, new Binding("LaneHeadingMargin") { Source = window });
  }

  private static DependencyProperty Register(string name, Type type, object? fallback, Action<CaptionPane> changed) =>
    DependencyProperty.Register(name, type, typeof(CaptionPane), new PropertyMetadata(fallback, (d, _) => changed((CaptionPane)d)));

  private static Brush Frozen(byte r, byte g, byte b) {
    var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
    brush.Freeze();
    return brush;
  }
}
