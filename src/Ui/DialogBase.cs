using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using static Alias.Ui.Kit;

namespace Alias.Ui;

public class DialogBase : Window
{
  protected readonly StackPanel Body = new() { Margin = new Thickness(22, 20, 22, 8) };
  protected readonly Button OkButton = new() { Content = "OK", MinWidth = 96, IsDefault = true };
  protected readonly TextBlock Problem = T("", 12.5, Bad, wrap: true);

  /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE is 20 on newer Windows and 19 before; 19 is tried only when 20 is refused.</summary>
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

  /// <summary>
  /// Asks DWM for a dark title bar when the dark theme is on, so the title bar matches the content. It changes only the
  /// title bar; where Windows does not support it, nothing changes.
  /// </summary>
  public static void TitleBar(Window window)
  {
    try
    {
      var hwnd = new WindowInteropHelper(window).Handle;
      // Before SourceInitialized there is no handle, and the call would have nothing to act on.
      if (hwnd == IntPtr.Zero) return;
      var on = Kit.IsDark ? 1 : 0;
      if (DwmSetWindowAttribute(hwnd, 20, ref on, 4) != 0) DwmSetWindowAttribute(hwnd, 19, ref on, 4);
    }
    catch { /* cosmetic — the light title bar stays */ }
  }

  protected DialogBase(Window? owner, string title, double width)
  {
    Title = title;
    Width = width;
    // Width is fixed and the height follows the content, so a Problem line appearing or
    // disappearing resizes the window.
    SizeToContent = SizeToContent.Height;
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;
    Background = Kit.Bg;
    FontFamily = new FontFamily("Segoe UI");
    UseLayoutRounding = true;
    TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

    // Centring on a hidden owner would place the dialog at an unseen position, so the screen is
    // used instead.
    if (owner != null && owner.IsVisible) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
    else WindowStartupLocation = WindowStartupLocation.CenterScreen;

    var cancel = Kit.Ghost("Cancel");
    cancel.IsCancel = true;
    cancel.MinWidth = 96;
    cancel.Margin = new Thickness(10, 0, 0, 0);
    // The dialog closes only when Accept agrees. Otherwise it stays open, and the subclass can
    // explain why through Say.
    OkButton.Click += (_, _) => { if (Accept()) DialogResult = true; };

    var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(22, 8, 22, 20) };
    buttons.Children.Add(OkButton);
    buttons.Children.Add(cancel);

    Problem.Margin = new Thickness(22, 4, 22, 0);
    Problem.Visibility = Visibility.Collapsed;

    var stack = new StackPanel();
    stack.Children.Add(Body);
    stack.Children.Add(Problem);
    stack.Children.Add(buttons);
    Content = stack;

    // Runs once the window handle exists, which TitleBar needs.
    SourceInitialized += (_, _) => TitleBar(this);
  }

  protected void Say(string problem)
  {
    Problem.Text = problem;
    // An empty text hides the line, so no blank gap is left above the buttons.
    Problem.Visibility = problem == "" ? Visibility.Collapsed : Visibility.Visible;
  }

  /// <summary>True when the dialog may close, so a subclass can say what is wrong instead of closing.</summary>
  protected virtual bool Accept() => true;

  protected static StackPanel Field(string caption, FrameworkElement box, string? hint = null)
  {
    var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
    stack.Children.Add(T(caption, 11.5, Dim, bold: true));
    box.Margin = new Thickness(0, 5, 0, 0);
    stack.Children.Add(box);
    if (hint != null)
    {
      var text = T(hint, 11.5, Faint, wrap: true);
      text.Margin = new Thickness(0, 4, 0, 0);
      stack.Children.Add(text);
    }
    return stack;
  }
}
