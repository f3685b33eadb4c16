/*
 * Shows a modal error message inside the shared dialog frame. The exception's result codes, when
 * given, sit in a collapsible details section. The call blocks until the user dismisses the
 * dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jalvavel.Subtitle;

public static class ErrorWindow {
  public static void Show(Window owner, string message, Exception? exception = null) {
    var stack = new StackPanel();
    var dialog = DialogSurface.Create(owner, Loc.T("app_name"), stack);
    stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 15 });
    if (exception is not null) {
      // X8 prints the 32-bit HResult as eight uppercase hex digits, so negative codes appear in
      // two's-complement form rather than with a minus sign.
      var details = $"0x{exception.HResult:X8}";
      if (exception.InnerException is not null) details += $" / 0x{exception.InnerException.HResult:X8}";
      stack.Children.Add(new Expander {
        Header = Loc.T("technical_details"),
        Margin = new Thickness(0, 16, 0, 0),
        Foreground = Brushes.LightGray,
        Content = new TextBlock { Text = details, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) }
      });
    }
    // Because the button is both default and cancel, Enter and Escape each close the dialog.
    var close = new Button { Content = Loc.T("close"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0), MinWidth = 90, IsDefault = true, IsCancel = true };
    close.Click += (_, _) => dialog.Close();
    stack.Children.Add(close);
    dialog.ShowDialog();
  }
}
