/*
 * Hosts the main window and tray icon that let a user pick a Bluetooth headset and switch off its
 * hands-free endpoint, giving a stereo-only lock. Settings are loaded once in the constructor,
 * then changed and saved by the UI handlers, the tray menu and an eight-second timer. Most actions
 * call RefreshDevices, which rebuilds the list and reselects the saved headset, and then UpdateUi,
 * which redraws the button and texts. SetLockAsync records the original state, runs the elevated
 * change and saves, and the timer reapplies the lock when the hands-free endpoint comes back.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using WinForms = System.Windows.Forms;

namespace BluetoothStereoLock;

public partial class MainWindow : Window
{
    private readonly DeviceManager devices = new();
    private readonly SettingsStore store = new();
    private readonly AppSettings settings;
    private readonly DispatcherTimer timer;
    private readonly WinForms.NotifyIcon tray;
    /// <summary>
    /// Set while the constructor copies saved values into the checkboxes, so Startup_Changed and
    /// Tray_Changed skip those changes and do not rewrite the registry or the settings file.
    /// </summary>
    private bool loading;

    /// <summary>
    /// Null when the list is empty or nothing is selected, so callers check it before using device
    /// data.
    /// </summary>
    private Headset? Selected => HeadsetBox.SelectedItem as Headset;

    public MainWindow(bool startHidden)
    {
        InitializeComponent();
        settings = store.Load();
        loading = true;
        StartupCheck.IsChecked = settings.StartWithWindows;
        TrayCheck.IsChecked = settings.MinimizeToTray;
        loading = false;
        tray = BuildTray();
        RefreshDevices();
        UpdateUi();
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        timer.Tick += async (_, _) => await MonitorAsync();
        timer.Start();
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized && settings.MinimizeToTray) { Hide(); tray.Visible = true; } };
        // While MinimizeToTray is true, closing is cancelled and the window only hides. Exit
        // clears the flag first, so a real shutdown takes the else branch.
        Closing += (_, e) => { if (settings.MinimizeToTray) { e.Cancel = true; Hide(); tray.Visible = true; } else { tray.Dispose(); Application.Current.Shutdown(); } };
        // Hiding waits until Loaded, but the tray icon is shown at once so the app can still be
        // reached.
        if (startHidden) { Loaded += (_, _) => Hide(); tray.Visible = true; }
    }

    private WinForms.NotifyIcon BuildTray()
    {
        var icon = new WinForms.NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Shield, Text = "StereoShield" };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Enable StereoShield", null, async (_, _) => await SetLockAsync(true));
        menu.Items.Add("Disable StereoShield", null, async (_, _) => await SetLockAsync(false));
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("FAQ", null, (_, _) => Dispatcher.Invoke(ShowFaq));
        menu.Items.Add("Exit", null, (_, _) => Exit());
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += (_, _) => ShowWindow();
        return icon;
    }

    private void ShowWindow() { Show(); WindowState = WindowState.Normal; Activate(); tray.Visible = false; }

    private void Exit()
    {
        // Settings are saved before MinimizeToTray is cleared. The user's tray choice stays on
        // disk, and the Closing handler that runs during Shutdown no longer cancels the close.
        store.Save(settings);
        settings.MinimizeToTray = false;
        tray.Dispose();
        Application.Current.Shutdown();
    }

    private void RefreshDevices()
    {
        var selectedId = settings.SelectedContainerId;
        var found = devices.Discover();
        HeadsetBox.ItemsSource = found;
        // Prefers the headset whose container id matches the saved one, or whose address matches a
        // saved address. Otherwise it takes the first headset found, or null for an empty list.
        HeadsetBox.SelectedItem = found.FirstOrDefault(x => x.ContainerId == selectedId || (!string.IsNullOrEmpty(settings.SelectedBluetoothAddress) && x.BluetoothAddress == settings.SelectedBluetoothAddress)) ?? found.FirstOrDefault();
    }

    private void UpdateUi()
    {
        var h = Selected;
        LockButton.IsEnabled = h is not null;
        // The lock counts as on when the hands-free endpoint is disabled, and as off when no
        // headset is selected.
        var locked = h is not null && !h.HfpEnabled;
        LockButton.Content = locked ? "STEREO LOCK: ON" : "STEREO LOCK: OFF";
        LockButton.Background = locked ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 150, 83)) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(190, 195, 202));
        LockButton.Foreground = System.Windows.Media.Brushes.White;
        StateText.Text = h is null ? "No compatible headset found" : locked ? "Stereo only" : "Hands-free available";
        DetailText.Text = h is null ? "Connect a Bluetooth headset, then select Refresh." : !h.A2dpEnabled && h.A2dpInstanceId is not null ? "The stereo endpoint is not active. StereoShield will not alter it." : $"{h.DisplayName} · {FormatAddress(h.BluetoothAddress)}";
    }

    private async Task SetLockAsync(bool enabled)
    {
        Headset? h = Selected;
        if (h is null) { FriendlyError("Connect and select a compatible Bluetooth headset first."); return; }
        try
        {
            // The monitor is paused while a change runs, so its ticks start no second helper run
            // while an elevation prompt or error box is still open.
            timer.Stop();
            LockButton.IsEnabled = false;
            if (enabled)
            {
                if (h.A2dpInstanceId is null) throw new InvalidOperationException("Safety check failed: Windows did not expose a matching A2DP stereo device. Nothing was changed.");
                // Only the first lock of a hands-free instance id is recorded, so a reapply after
                // a reconnect keeps the original state. If the endpoint was already disabled,
                // ChangedByApp is false and RestoreForAsync leaves it untouched.
                if (settings.Changes.FirstOrDefault(x => x.InstanceId.Equals(h.HfpInstanceId, StringComparison.OrdinalIgnoreCase)) is null)
                {
                    settings.Changes.Add(new DeviceChange { InstanceId = h.HfpInstanceId, BluetoothAddress = h.BluetoothAddress, ContainerId = h.ContainerId, OriginallyEnabled = h.HfpEnabled, ChangedByApp = h.HfpEnabled, RecordedAt = DateTimeOffset.Now });
                    // Saved before the elevated call, so the original state is on disk even if the
                    // change then fails.
                    store.Save(settings);
                }
                // The helper runs only while the endpoint is still enabled. An endpoint that is
                // already disabled just sets LockDesired.
                if (h.HfpEnabled) await ElevatedCommand.RunElevatedAsync(new ActionRequest("disable", h.HfpInstanceId, h.BluetoothAddress, h.ContainerId));
                settings.LockDesired = true;
                LogChange("DISABLE", h, "BTHHFENUM HFP media devnode; CM_Disable_DevNode(CM_DISABLE_PERSIST)");
                Notify("StereoShield enabled", h.DisplayName + " will use stereo playback only.");
            }
            else
            {
                await RestoreForAsync(h);
                settings.LockDesired = false;
                Notify("StereoShield disabled", "Hands-free audio is available for " + h.DisplayName + ".");
            }
            store.Save(settings);
            RefreshDevices();
            UpdateUi();
        }
        catch (Exception ex) { FriendlyError(ex.Message); RefreshDevices(); UpdateUi(); }
        finally { timer.Start(); }
    }

    private async Task RestoreForAsync(Headset h)
    {
        // ToList copies the matches because the loop removes entries from settings.Changes, which
        // a live enumeration would not allow.
        var matching = settings.Changes.Where(x => x.BluetoothAddress == h.BluetoothAddress && x.ChangedByApp).ToList();
        foreach (var c in matching)
        {
            // Re-enables only endpoints that were enabled before the lock and are disabled now.
            // Every matched record is logged and removed, and the caller saves afterwards.
            if (c.OriginallyEnabled && !DeviceManager.IsEnabled(c.InstanceId))
                await ElevatedCommand.RunElevatedAsync(new ActionRequest("enable", c.InstanceId, c.BluetoothAddress, c.ContainerId));
            store.Log($"RESTORE InstanceId=\"{c.InstanceId}\" OriginalEnabled={c.OriginallyEnabled}");
            settings.Changes.Remove(c);
        }
    }

    private void Refresh_Click(object? s, RoutedEventArgs e) { RefreshDevices(); UpdateUi(); }

    /// <summary>
    /// Each tick refreshes the view. If the lock is wanted but the selected headset's hands-free
    /// endpoint is enabled again, for example after a reconnect, the lock is applied again.
    /// </summary>
    private async Task MonitorAsync()
    {
        RefreshDevices();
        UpdateUi();
        Headset? h = Selected;
        if (settings.LockDesired && h is not null && h.HfpEnabled)
        {
            store.Log("RECONNECT detected Address=" + h.BluetoothAddress + "; reapplying lock");
            await SetLockAsync(true);
        }
    }

    /// <summary>
    /// Acts as a toggle. With hands-free enabled it passes true and locks; with it disabled, or
    /// with no selection, it passes false.
    /// </summary>
    private async void Lock_Click(object s, RoutedEventArgs e) => await SetLockAsync(Selected?.HfpEnabled ?? false);
    private void HeadsetBox_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Saves the container id, address and name so that RefreshDevices can reselect this
        // headset later.
        if (Selected is Headset h) { settings.SelectedContainerId = h.ContainerId; settings.SelectedBluetoothAddress = h.BluetoothAddress; settings.SelectedName = h.DisplayName; store.Save(settings); }
        UpdateUi();
    }
    private void Startup_Changed(object s, RoutedEventArgs e) { if (loading) return; settings.StartWithWindows = StartupCheck.IsChecked == true; store.SetStartup(settings.StartWithWindows); store.Save(settings); }
    private void Tray_Changed(object s, RoutedEventArgs e) { if (loading) return; settings.MinimizeToTray = TrayCheck.IsChecked == true; store.Save(settings); }
    /// <summary>
    /// Clears LockDesired after restoring, so MonitorAsync stops reapplying the lock.
    /// </summary>
    private async void Restore_Click(object s, RoutedEventArgs e) { if (Selected is not null) { try { await RestoreForAsync(Selected); settings.LockDesired = false; store.Save(settings); RefreshDevices(); UpdateUi(); Notify("Defaults restored", "Settings changed by StereoShield were restored."); } catch (Exception ex) { FriendlyError(ex.Message); RefreshDevices(); UpdateUi(); } } }
    private void LogChange(string action, Headset h, string method) => store.Log($"{action} Name=\"{h.DisplayName}\" Address={h.BluetoothAddress} ContainerId={h.ContainerId} InstanceId=\"{h.HfpInstanceId}\" Method=\"{method}\" A2DP=\"{h.A2dpInstanceId}\" A2DPChanged=false");
    /// <summary>
    /// Makes the tray icon visible first, because a balloon tip is shown from that icon.
    /// </summary>
    private void Notify(string title, string text) { tray.Visible = true; tray.ShowBalloonTip(4000, title, text, WinForms.ToolTipIcon.Info); }
    /// <summary>
    /// Splits the address into two-character pairs, so "A1B2C3" becomes "A1:B2:C3". Length / 2
    /// rounds down, so a trailing odd character is dropped.
    /// </summary>
    private static string FormatAddress(string a) => string.Join(":", Enumerable.Range(0, a.Length / 2).Select(i => a.Substring(i * 2, 2)));
    private static void FriendlyError(string text) => System.Windows.MessageBox.Show(text, "StereoShield", MessageBoxButton.OK, MessageBoxImage.Warning);
    /// <summary>
    /// When the main window is hidden in the tray, the dialog opens without an owner.
    /// </summary>
    private void ShowFaq() => new FaqWindow { Owner = IsVisible ? this : null }.ShowDialog();
}
