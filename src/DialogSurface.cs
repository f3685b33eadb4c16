/*
 * Builds an unshown borderless window centred on its owner, with a header row holding the title
 * and a close button above content the caller supplies. The caller adds its own buttons to that
 * content and then calls ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace Jalvavel.Subtitle;

public static class DialogSurface {
  public static Window Create(Window owner, string title, UIElement content, double width = 460) {
    // Height follows the content but is capped at 650 or the work area height less 60, whichever
    // is smaller: a 1040-pixel work area gives 650, a 600-pixel one gives 540.
    var dialog = new Window { Owner = owner, Title = title, Icon = owner.Icon, Width = width, SizeToContent = SizeToContent.Height, MaxHeight = Math.Min(650, SystemParameters.WorkArea.Height - 60), WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Background = new SolidColorBrush(Color.FromRgb(25, 29, 38)), Foreground = Brushes.WhiteSmoke };
    // The top 58 pixels act as a draggable caption, so the close button must opt back into hit
    // testing to receive clicks.
    WindowChrome.SetWindowChrome(dialog, new WindowChrome { CaptionHeight = 58, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0) });
    var stack = new StackPanel();
    var header = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 20) };
    var close = new Button { Content = "×", Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Right };
    WindowChrome.SetIsHitTestVisibleInChrome(close, true);
    close.Click += (_, _) => dialog.Close();
    DockPanel.SetDock(close, Dock.Right);
    header.Children.Add(close);
    header.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
    stack.Children.Add(header);
    // The content element becomes a child of this panel, so it cannot already have another visual
    // parent.
    stack.Children.Add(content);
    dialog.Content = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(59, 66, 81)), BorderThickness = new Thickness(1), Padding = new Thickness(24), Child = stack };
    return dialog;
  }
}
