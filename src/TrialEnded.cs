/*
 * Fills the window when the licence is not active. It lets the user enter a key, open the store,
 * or take Alias's effect out of the hosts file without a licence. Render fills the texts from
 * Licensing.Status and the number of profiles switched on. Out and Activate share _busy, so only
 * one action runs at a time and repeated clicks are ignored. Out calls Render again when it
 * finishes, so the count reflects the change just made.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Alias.Core;
using static Alias.Ui.Kit;

namespace Alias;

public sealed class TrialEnded : Border
{
  private readonly TextBox _key;
  private readonly TextBlock _note;
  private readonly TextBlock _outText;
  private readonly TextBlock _outResult;
  private readonly TextBlock _state;
  private readonly TextBlock _message;
  /// <summary>
  /// Set while Out or Activate runs. New actions return early, and Render leaves the hosts summary
  /// alone until it is cleared.
  /// </summary>
  private bool _busy;

  public TrialEnded()
  {
    // Upper casing turns whatever is typed or pasted into capitals before Activate reads it.
    _key = new TextBox { Width = 270, CharacterCasing = CharacterCasing.Upper };
    _note = T("", 12.5, Dim, wrap: true);
    _outText = T("", 12.5, Dim, wrap: true);
    _outResult = T("", 12.5, Dim, wrap: true);
    _state = T("Trial ended", 26, Watch, bold: true);
    _message = T("", 13.5, null, wrap: true);

    Background = Bg;

    var activate = new Button { Content = "Enter licence key", Margin = new Thickness(10, 0, 10, 0) };
    var buy = new Button { Content = "Buy" };
    var restore = Ghost("Restore my original hosts file");
    var off = Ghost("Turn off all Alias profiles");
    activate.Click += async (_, _) => await Activate();
    // Enter in the key box starts the same activation as the button.
    _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
    buy.Click += (_, _) =>
    {
      // UseShellExecute lets the URL open in the default browser. Only the Process handle is
      // disposed, and a failure is only logged.
      try { using var _ = Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true }); }
      catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
    };
    restore.Click += async (_, _) => await Out("Put back the hosts file exactly as it was before Alias first changed it? Everything added since, by Alias or anything else, goes.", () => App.Work.RestoreOriginal());
    off.Click += async (_, _) => await Out("Take every Alias profile out of the hosts file? Lines outside Alias's profiles stay as they are.", () => App.Work.ProfilesOff());

    // Both texts stay hidden until an action or activation first writes to them.
    _outResult.Visibility = Visibility.Collapsed;
    _note.Visibility = Visibility.Collapsed;

    var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    var column = new StackPanel { Width = 660, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 40, 0, 40) };
    column.Children.Add(Row(14, MainWindow.Logo(40), T("Alias", 26, bold: true)));

    var card = Card(Stack(12,
      _state,
      _message,
      Row(0, _key, activate, buy),
      _note
    ), 24);
    column.Children.Add(Gap(card, 26));

    var outCard = Card(Stack(10,
      T("Entries already in your hosts file keep working", 14, bold: true),
      _outText,
      Row(10, restore, off),
      _outResult
    ), 20);
    column.Children.Add(Gap(outCard, 14));

    scroller.Content = column;
    Child = scroller;
  }

  static T Gap<T>(T e, double top) where T : FrameworkElement { e.Margin = new Thickness(0, top, 0, 0); return e; }

  public void Render()
  {
    var s = Licensing.Status;
    // Expired shows the fixed "Trial ended" heading; any other state uses the licence's short
    // label.
    _state.Text = s.State == Mint.Client.LicenceState.Expired ? "Trial ended" : Licensing.ShortLabel(s);
    _message.Text =
        s.State is Mint.Client.LicenceState.Expired or Mint.Client.LicenceState.Unverifiable
          ? "The 14-day trial is over, so Alias has stopped: no table, no text view, no profiles, no history, no import, no notification-area menu and no watch on the hosts file. Enter a licence key to use it again. Your profiles and the whole history are kept and will be there when you do."
          : s.Message + " Alias is stopped until a licence is active. Your profiles and history are kept.";

    // The headings above are always updated, but the hosts summary is left as it is while an
    // action runs.
    if (_busy) return;
    var switchedOn = 0;
    // If the count cannot be read, it is shown as no profile switched on.
    try { switchedOn = App.Work.ProfilesOn; } catch { }

    _outText.Text = "Nothing in the hosts file is removed because the trial ended. "
        + (switchedOn > 0
            ? Fmt.N(switchedOn, "Alias profile") + " " + (switchedOn == 1 ? "is" : "are") + " switched on in it. "
            : "No Alias profile is switched on in it. ")
        + "You can always take Alias's entries out, or go back to the file as it was before Alias, without a licence. "
        + "Windows asks for permission, as for any change to that file.";
  }

  async Task Out(string question, Func<Task<SaveResult>> act)
  {
    if (_busy) return;
    // Anything but OK leaves the panel untouched and _busy unset.
    if (MessageBox.Show(Window.GetWindow(this), question, "Alias", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

    _busy = true;
    _outResult.Visibility = Visibility.Visible;
    _outResult.Foreground = Dim;
    // With Paths.TestCopy set, the text says "Working…" instead of mentioning the Windows prompt.
    _outResult.Text = Paths.TestCopy ? "Working…" : "Waiting for the Windows permission prompt…";

    SaveResult result;
    try { result = await act(); }
    catch (Exception ex) { result = new SaveResult { Message = "Something went wrong: " + ex.Message }; }

    _busy = false;
    // Ok shows in Good, a declined prompt in Watch, and anything else in Bad.
    _outResult.Foreground = result.Ok ? Good : result.Declined ? Watch : Bad;
    _outResult.Text = result.Message;
    // Called after _busy is cleared so that the early return in Render does not skip the summary.
    Render();
  }

  async Task Activate()
  {
    if (_busy) return;
    var key = _key.Text.Trim();
    _note.Visibility = Visibility.Visible;
    // An empty key only shows the note; _busy is never set, so nothing needs undoing.
    if (key == "") { _note.Foreground = Bad; _note.Text = "Type or paste your licence key first."; return; }

    _busy = true;
    try
    {
      _note.Foreground = Dim;
      _note.Text = "Checking the key…";
      var result = await Licensing.Client.ActivateAsync(key);
      _note.Foreground = result.Success ? Good : Bad;
      _note.Text = result.Success ? "Activated. Thank you." : result.Message;
      if (result.Success) _key.Clear();
      // Cleared before Licensing.Set so the panel is not busy while the new status is applied;
      // finally clears it again on the exception path.
      _busy = false;
      Licensing.Set(result.Status);
    }
    catch (Exception ex)
    {
      // The log gets the whole exception, while the note shows only its message.
      Log.Write("Activate: " + ex);
      _note.Foreground = Bad;
      _note.Text = "Something went wrong: " + ex.Message;
    }
    finally { _busy = false; }
  }
}
