using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace GarveRia.Wallpapers;

/// <summary>Lives in the tray: closing the window only hides the program, and Quit ends it.</summary>
public partial class App : Application
{
    private readonly Engine _engine = new();
    private Forms.NotifyIcon? _tray;
    private MainWindow? _window;
    private bool _loadFailed;

    public bool Quitting { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "GarveRia Wallpapers", ContextMenuStrip = new() };
        _tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => Open());
        _tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => Quit());
        _tray.DoubleClick += (_, _) => Open();
        _tray.Visible = true;

        // A sign-in launch (Startup.Apply) starts in the tray.
        if (!e.Args.Contains("--tray")) Open();
        try { await _engine.LoadAsync(); }
        catch { _loadFailed = true; _window?.ShowLoadError(); }
    }

    /// <summary>Shows the window that is open, or a new one after the last one closed.</summary>
    private void Open()
    {
        if (_window is null)
        {
            _window = new MainWindow(_engine);
            _window.Closed += (_, _) => _window = null;
            // Nothing loaded: the new window offers Try again.
            if (_loadFailed && _engine.All.Count == 0) _window.ShowLoadError();
        }
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void WindowHidden()
    {
        if (!_engine.Settings.ShowTrayHint) return;
        _tray?.ShowBalloonTip(5000, "GarveRia Wallpapers", "Still running here in the tray, so your wallpapers keep changing. Right-click the icon to quit.", Forms.ToolTipIcon.Info);
        _engine.Settings.ShowTrayHint = false;
        _engine.Settings.Save();
    }

    public void Quit()
    {
        Quitting = true;
        _tray?.Dispose();
        Shutdown();
    }

    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    // Set as wallpaper and Surprise me have no catch of their own: offline, their failure lands here.
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _window?.Toast("Couldn't do that: " + e.Exception.Message);
        e.Handled = true;
    }
}
