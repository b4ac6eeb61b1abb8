using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Alias.Core;
using Alias.Ui;
using Microsoft.Win32;

namespace Alias;

public partial class App
{
	// A check every five seconds notices an edit nothing in Windows announces.
	readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
	// Editors save the way a person clicks OK: write, rename, time attributes.
	// Read them once it has settled, not partway through.
	readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(700) };
	// Four times a day is enough to notice a lapsed licence.
	readonly DispatcherTimer _licenceTimer = new() { Interval = TimeSpan.FromHours(6) };
	string _balloonPage = "Hosts";

	public static Db Data { get; private set; } = null!;
	public static Workspace Work { get; private set; } = null!;

	/// <summary>The folder, the mutex name and the show signal are all per
	/// folder, so a test instance with its own folder runs alongside the user's
	/// rather than competing for it - and shuts down quietly when the user's is
	/// already running. --tray means start hidden (under Windows, at sign-in).
	/// --shot FOLDER writes a PNG of every page to that folder and exits - for
	/// checking how it looks without anyone at the screen.</summary>
	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		// Closing the window must not end the process, because the tray and the watcher still need
		// it. Shutdown happens only through Quit or the screenshot run.
		ShutdownMode = ShutdownMode.OnExplicitShutdown;
		DispatcherUnhandledException += (_, ex) =>
		{
			Log.Write("UI: " + ex.Exception);
			// Marking the exception handled keeps the tray app running after a UI error; the error
			// goes only to the log.
			ex.Handled = true;
		};
		// The folder can be named in an environment variable (tests do it) - and
		// that has to be in the mutex name, or two test instances on different
		// folders would still fight over the one mutex and block each other.
		string dataDir = Environment.GetEnvironmentVariable("ALIAS_DATA_DIR") ?? "";
		// The mutex is named after the data folder only when ALIAS_DATA_DIR is set; otherwise it
		// is the plain name. The folder is lowercased before hashing, so two spellings that differ
		// only in case give the same name. Only the first 10 hex characters of the SHA-1 are kept,
		// which is 40 bits.
		string name = @"Local\Alias.App" + (dataDir.Length > 0 ? "." + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(dataDir.ToLowerInvariant()))).Substring(0, 10) : "");

		// The mutex starts out owned by this process, and first is false when another process
		// already holds it. It is kept in _single so it lives as long as the app does.
		_single = new Mutex(true, name, out var first);
		// The signal is an event, not a window message: a message posted to a
		// window that doesn't exist yet would wait in the queue.
		var show = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
		var args = e.Args;
		int shotAt = Array.IndexOf(args, "--shot");
		_shots = shotAt >= 0;
		// A --shot run carries on even when another instance is running, so screenshots can be
		// taken beside a live copy.
		if (!first && !_shots)
		{
			// A second launch asks the running instance to show itself, unless it was started with
			// --tray, as at sign-in, in which case it leaves quietly.
			if (!args.Contains("--tray")) show.Set();
			Shutdown();
			return;
		}

		// Only the instance that owns the mutex listens. The event is AutoReset, so each Set wakes
		// one WaitOne and leads to exactly one ShowWindow.
		if (first) new Thread(() =>
		{
			while (show.WaitOne())
				Dispatcher.BeginInvoke(new Action(ShowWindow));
		})
		{ IsBackground = true }.Start();

		Data = new Db();
		Licensing.Reload();
		Work = new Workspace(Data);
		Work.Start(Licensing.Full);

		// For testing and for the theme test only: --theme forces a theme for
		// this run without changing the saved setting.
		int themeAt = Array.IndexOf(args, "--theme");
		if (themeAt >= 0 && themeAt + 1 < args.Length) _themeOverride = args[themeAt + 1];
		ApplyTheme();
		SystemEvents.UserPreferenceChanged += (_, _) =>
			Dispatcher.BeginInvoke(new Action(ApplyTheme));

		_window = new MainWindow();
		// Changed may be raised off the UI thread, so the refresh is sent to the dispatcher.
		Work.Changed += () => Dispatcher.BeginInvoke(new Action(_window.RefreshAll));
		_window.RefreshAll();

		// A --shot with no folder after it falls through and starts as a normal tray instance.
		if (_shots && shotAt + 1 < args.Length)
		{
			Screenshots(args[shotAt + 1], args);
			return;
		}

		SetupTray();
		SettingsPage.AutostartFirstRun();
		_timer.Tick += (_, _) => Look();
		// The settle timer is one-shot: it stops itself before looking.
		_settle.Tick += (_, _) => { _settle.Stop(); Look(); };
		Watch();
		// A change found while starting up is reported once the tray exists to show it.
		if (Work.External is { } outside && Licensing.Full) Notify(outside);
		if (!args.Contains("--tray")) ShowWindow();

		// The licence is checked in the background now and again every six
		// hours; a failed check must not get in the way of the window.
		LicenceBackground();
		_licenceTimer.Tick += async (_, _) =>
		{
			try { Licensing.Set((await Licensing.Client.RefreshAsync()).Status); }
			catch (Mint.Client.MintUnreachableException) { }
			catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }
		};
		_licenceTimer.Start();
	}

	Mutex? _single;
	MainWindow _window = null!;
	System.Windows.Forms.NotifyIcon? _tray;
	FileSystemWatcher? _watcher;
	bool _shots, _switching;
	string? _themeOverride;

	/// <summary>The theme given on the command line, or else the saved one.</summary>
	void ApplyTheme() => Kit.ApplyTheme(_themeOverride ?? Data.LoadSettings().Theme);

	/// <summary>Refreshes the licence, then after a short wait looks quietly
	/// for a newer Alias and offers it in the tray. Failures stay out of the
	/// way - an unreachable server is not worth a word.</summary>
	async Task LicenceBackground()
	{
		try
		{
			Licensing.Set((await Licensing.Client.RefreshAsync()).Status);
			await Task.Delay(TimeSpan.FromSeconds(20));
			if ((await Licensing.Client.CheckForUpdateAsync()).Update is { } u)
			{
				Licensing.PendingUpdate = u;
				_balloonPage = "Licence";
				_tray?.ShowBalloonTip(10000, "Alias " + u.Version + " is available",
					"Open Alias and go to Licence to install it.", System.Windows.Forms.ToolTipIcon.Info);
			}
		}
		catch (Mint.Client.MintUnreachableException) { }
		catch (Exception e) { Log.Write("Licence check: " + e.Message); }
	}

	public static void QuitForUpdate()
	{
		((App)Current).Quit();
	}

	/// <summary>The workspace restarts (the licence flipped) and every page
	/// rebuilds against the new one.</summary>
	public static void Reload()
	{
		Work.Start(Licensing.Full);
		((App)Current)._window.RefreshAll();
	}

	/// <summary>The licence changed: with a full licence the workspace starts
	/// again from disk, and the watcher follows the licence.</summary>
	public static void LicenceFlipped()
	{
		// Does nothing during a screenshot run, or before the window has been built.
		if (Current is not App app || app._shots || app._window is null) return;
		if (Licensing.Full) Work.Start(true);
		app.Watch();
		app._window.RefreshAll();
	}

	/// <summary>Brings the window to the front, restored and up to date.</summary>
	void ShowWindow()
	{
		_window.Show();
		if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
		_window.Activate();
		_window.RefreshAll();
	}

	/// <summary>Editors save by writing elsewhere and renaming - so renames in
	/// the folder count as well as changes to the file.</summary>
	void Watch()
	{
		// Watch is called again whenever the licence changes. Disposing first means there is never
		// more than one watcher.
		_watcher?.Dispose();
		_watcher = null;
		_timer.Stop();
		if (!Licensing.Full) return; // without a full licence the file isn't watched
		try
		{
			string file = Paths.HostsFile;
			_watcher = new FileSystemWatcher(Path.GetDirectoryName(file)!)
			{
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
			};
			void Notice(object s, FileSystemEventArgs a)
			{
				// Any rename in the folder counts, whatever its name, because an editor's rename
				// may report the temporary name.
				if (!string.Equals(a.Name, Path.GetFileName(file), StringComparison.OrdinalIgnoreCase) && a is not RenamedEventArgs) return;
				// Restarting the timer on every event turns a burst of save events into a single
				// Look, 700 ms after the last one.
				Dispatcher.BeginInvoke(new Action(() => { _settle.Stop(); _settle.Start(); }));
			}
			_watcher.Changed += Notice;
			_watcher.Created += Notice;
			_watcher.Deleted += Notice;
			_watcher.Renamed += (s, a) => Notice(s, a);
			_watcher.EnableRaisingEvents = true;
		}
		catch (Exception e) { Log.Write("Watcher: " + e.Message); }
		// The timer runs even if the watcher could not be created, so outside edits are still
		// noticed within five seconds.
		_timer.Start();
	}

	void Look()
	{
		// Watch sees that the licence has lapsed, so it stops the timer and drops the watcher.
		if (!Licensing.Full) { Watch(); return; } // the licence ended: the file is left alone again
		try
		{
			if (Work.CheckDisk() && Work.External is { } change) Notify(change);
		}
		catch (Exception e) { Log.Write("Watch: " + e.Message); }
	}

	void Notify(ExternalChange change)
	{
		if (!Data.LoadSettings().NotifyChanges) return;
		_balloonPage = "Hosts";
		// When Sample is empty, Trim removes the newline that would otherwise be left at the end.
		string body = (change.Summary + (change.WhileClosed ? ", while Alias was closed" : "") + ".\n" + change.Sample).Trim();
		body += "\nOther software edits this file, and so does malware. Open Alias to keep or revert it.";
		_tray?.ShowBalloonTip(20000, "The hosts file was changed outside Alias",
			body.Length > 250 ? body[..250] : body, System.Windows.Forms.ToolTipIcon.Info);
		Log.Write("Notification shown: the hosts file was changed outside Alias - " + change.Summary);
	}

	/// <summary>The tray: the profiles to switch, flushing the DNS cache, open,
	/// exit. Closing the window doesn't end the program - the watcher lives in
	/// this process.</summary>
	void SetupTray()
	{
		var menu = new System.Windows.Forms.ContextMenuStrip();
		// The menu is rebuilt each time it opens, so the checkmarks match the profiles as they are
		// now.
		menu.Opening += (_, _) => BuildMenu(menu);
		BuildMenu(menu);
		_tray = new System.Windows.Forms.NotifyIcon
		{
			Text = "Alias",
			Visible = true,
			ContextMenuStrip = menu,
		};
		try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
		catch { _tray.Icon = System.Drawing.SystemIcons.Application; }
		_tray.MouseClick += (_, e) =>
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow();
		};
		_tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window.Go(_balloonPage); };
	}

	void BuildMenu(System.Windows.Forms.ContextMenuStrip menu)
	{
		menu.Items.Clear();
		if (Licensing.Full)
		{
			try
			{
				var profiles = Work.Profiles();
				foreach (var p in profiles)
				{
					var item = new System.Windows.Forms.ToolStripMenuItem(p.Name) { Checked = p.Active };
					item.ToolTipText = p.Active ? "On. Click to switch off." : "Off. Click to switch on.";
					item.Click += async (_, _) => await SwitchFromTray(p.Name, !p.Active);
					menu.Items.Add(item);
				}
				if (profiles.Count == 0)
				{
					menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("No profiles yet") { Enabled = false });
				}
			}
			catch (Exception e) { Log.Write("Menu: " + e.Message); }
			menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
			menu.Items.Add("Flush DNS cache", null, (_, _) =>
			{
				var flushed = Saver.Flush();
				_tray?.ShowBalloonTip(5000, "Alias", flushed ? "The DNS cache was emptied." : "The DNS cache could not be emptied.",
					flushed ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
			});
		}
		menu.Items.Add("Open Alias", null, (_, _) => ShowWindow());
		menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
		menu.Items.Add("Exit", null, (_, _) => Quit());
	}

	/// <summary>Switches a profile from the tray, one at a time; a conflict
	/// opens the window and is asked about there.</summary>
	async Task SwitchFromTray(string name, bool on)
	{
		// A click while a switch is still in progress is ignored. Both run on the UI thread, so a
		// plain bool is enough.
		if (_switching) return;
		_switching = true;
		try
		{
			var r = await Work.SwitchProfile(name, on);
			if (r.Code == "conflict")
			{
				ShowWindow();
				_window.Go("Profiles");
				// The answer given in the window replaces the conflict result, so the balloon
				// reports the final outcome.
				r = await ProfileSwitch.Run(_window, name, on);
			}
			_balloonPage = "Profiles";
			_tray?.ShowBalloonTip(10000, r.Ok ? name + " is " + (on ? "on" : "off") : name + " was not switched " + (on ? "on" : "off"),
				r.Message, r.Ok ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
		}
		catch (Exception e) { Log.Write("Switch: " + e); }
		finally { _switching = false; }
	}

	void Quit()
	{
		_timer.Stop();
		_watcher?.Dispose();
		if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
		_window.Quitting = true;
		_window.Close();
		Shutdown();
	}

	async void Screenshots(string folder, string[] args)
	{
		try
		{
			Directory.CreateDirectory(folder);
			_window.Show();
			// The delays give layout and rendering time to finish before each capture.
			await Task.Delay(1200);
			if (!Licensing.Full)
			{
				// Without a full licence the only page left is the one shown
				// when the trial has ended - capture that alone.
				_window.RefreshAll();
				await Task.Delay(700);
				Capture(Path.Combine(folder, "TrialEnded.png"));
				return;
			}
			if (args.Contains("--demo-edits"))
			{
				// The unsaved-changes page needs something on it: an addition
				// waiting for Apply, and a switch that has changed since Apply.
				Work.AddLines("newclient.test www.newclient.test # the new client's site", "127.0.0.1", "");
				Work.Edit(doc =>
				{
					var groups = doc.Groups();
					// groups runs parallel to Lines, and "" marks a line outside any group.
					var addition = doc.Lines.LastOrDefault(l => l.Kind == LineKind.Entry && groups[doc.Lines.IndexOf(l)] == "");
					// Switch off the line just before the last ungrouped entry.
					if (addition is not null && doc.Lines.IndexOf(addition) > 0)
						doc.Replace(doc.Lines[doc.Lines.IndexOf(addition) - 1],
							doc.Lines[doc.Lines.IndexOf(addition) - 1].Switched(false));
				});
			}
			var hosts = (HostsPage)_window.Page("Hosts");
			foreach (var key in _window.PageKeys.ToList())
			{
				_window.Go(key);
				_window.RefreshAll();
				await Task.Delay(900);
				Capture(Path.Combine(folder, key + ".png"));
				if (key == "Hosts")
				{
					// The raw view - the one people compare against their hosts
					// file outside the program.
					hosts.ShowText(true);
					await Task.Delay(900);
					Capture(Path.Combine(folder, "HostsText.png"));
					hosts.ShowText(false);
				}
			}
		}
		catch (Exception e) { Log.Write("Screenshots: " + e); }
		finally
		{
			// The run always exits, even if a capture failed.
			_window.Quitting = true;
			Shutdown();
		}
	}

	void Capture(string file)
	{
		// Only the page: the window edge is the screen's business, and it
		// changes how it's drawn between OS versions.
		var viewed = (FrameworkElement)_window.Content!;
		var dpi = VisualTreeHelper.GetDpi(viewed);
		// The size is in device pixels: a page 800 wide at 150% scaling gives 1200 pixels.
		var pixels = new RenderTargetBitmap(
			(int)(viewed.ActualWidth * dpi.DpiScaleX), (int)(viewed.ActualHeight * dpi.DpiScaleY),
			dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
		pixels.Render(viewed);
		var png = new PngBitmapEncoder();
		png.Frames.Add(BitmapFrame.Create(pixels));
		using var stream = File.Create(file);
		png.Save(stream);
	}
}
