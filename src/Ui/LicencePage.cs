using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alias.Core;
using Mint.Client;

namespace Alias.Ui;

/// <summary>The licence and the trial, entering a key, buying, and installing a newer Alias when one was found.</summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    private readonly TextBlock _state = Kit.T("", 22, null, true);
    private readonly TextBlock _message = Kit.T("", 13, Kit.Dim, false, true);
    private readonly TextBlock _version = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly TextBox _key = new() { Width = 300, CharacterCasing = CharacterCasing.Upper };
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly TextBlock _updateText = Kit.T("", 13, null, false, true);
    private readonly TextBlock _updateNote = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly Border _update;
    private bool _busy;

    public LicencePage()
    {
        var activate = new Button { Content = "Activate" };
        activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        var buy = Kit.Ghost("Buy a licence");
        buy.Click += (_, _) => SettingsPage.Open(Licensing.StoreUrl);
        var manage = Kit.Ghost("Manage your licence");
        manage.Click += (_, _) => SettingsPage.Open(Licensing.ManageUrl);
        var install = new Button { Content = "Install", HorizontalAlignment = HorizontalAlignment.Left };
        install.Click += async (_, _) => await Install();

        _update = Kit.Titled("A newer Alias", Kit.Stack(10, _updateText, install, _updateNote));
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(6, _state, _message, _version), 20),
            Kit.Titled("Licence key", Kit.Stack(10, Kit.Row(10, _key, activate), _note, Kit.Row(10, buy, manage))),
            _update);
        Licensing.Changed += Refresh;
    }

    public override void Refresh()
    {
        LicenceStatus s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;
        _message.Text = s.Message;
        _message.Visibility = s.Message == "" ? Visibility.Collapsed : Visibility.Visible;
        _version.Text = $"Alias {Licensing.Version}, released {Licensing.ReleasedOn:d MMM yyyy}.";
        _update.Visibility = Licensing.PendingUpdate is null ? Visibility.Collapsed : Visibility.Visible;
        if (Licensing.PendingUpdate is { } u) _updateText.Text = $"Alias {u.Version} is available. Installing it closes Alias while the installer runs.";
    }

    private static void Show(TextBlock line, string text, Brush color)
    {
        line.Text = text;
        line.Foreground = color;
    }

    private async Task Activate()
    {
        if (_busy) return;
        var key = _key.Text.Trim();
        if (key == "") { Show(_note, "Type or paste your licence key first.", Kit.Bad); return; }
        _busy = true;
        try
        {
            Show(_note, "Checking the key…", Kit.Dim);
            var result = await Licensing.Client.ActivateAsync(key);
            Show(_note, result.Success ? "Activated. Thank you." : result.Message, result.Success ? Kit.Good : Kit.Bad);
            if (result.Success) _key.Clear();
            Licensing.Set(result.Status);
        }
        catch (Exception ex)
        {
            Log.Write("Activate: " + ex);
            Show(_note, "Something went wrong: " + ex.Message, Kit.Bad);
        }
        finally { _busy = false; }
    }

    /// <summary>The licence client fetches the installer, checks its signature and starts it; Alias then ends so that it can be replaced.</summary>
    private async Task Install()
    {
        if (_busy || Licensing.PendingUpdate is not { } update) return;
        _busy = true;
        try
        {
            Show(_updateNote, "Fetching and checking the installer…", Kit.Dim);
            await Licensing.Client.InstallUpdateAsync(update);
            App.QuitForUpdate();
        }
        catch (Exception ex)
        {
            Log.Write("Update: " + ex.Message);
            Show(_updateNote, ex.Message, Kit.Bad);
        }
        finally { _busy = false; }
    }
}
