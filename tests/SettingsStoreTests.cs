/*
 * Checks that SettingsStore saves and reloads AppSettings together with a change record, and that
 * it falls back to defaults when the file cannot be parsed. Both tests run in the temporary folder
 * TestEnvironment sets up before any test runs.
 */
namespace BluetoothStereoLock.Tests;

public class SettingsStoreTests
{
    private readonly SettingsStore store = new();

    [Fact]
    public void Save_then_Load_gives_back_the_settings_and_their_change_records()
    {
        var container = Guid.NewGuid();
        // MinimizeToTray is saved as false because its default, seen in the next test, is true, so
        // a field dropped on saving would show.
        store.Save(new AppSettings { SelectedContainerId = container, SelectedBluetoothAddress = "001A7DDA7113", SelectedName = "Studio Headphones", LockDesired = true, StartWithWindows = true, MinimizeToTray = false, Changes = [new DeviceChange { InstanceId = @"BTHHFENUM\BthHFPAudio\8&1", BluetoothAddress = "001A7DDA7113", ContainerId = container, OriginallyEnabled = true, ChangedByApp = true, RecordedAt = new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.FromHours(1)) }] });
        var loaded = store.Load();
        // Proves the path resolves under the temporary folder and not the user's data folder.
        Assert.StartsWith(TestEnvironment.Folder, SettingsStore.SettingsPath);
        Assert.Equal((container, "001A7DDA7113", "Studio Headphones", true, true, false), (loaded.SelectedContainerId, loaded.SelectedBluetoothAddress, loaded.SelectedName, loaded.LockDesired, loaded.StartWithWindows, loaded.MinimizeToTray));
        var change = Assert.Single(loaded.Changes);
        // DateTimeOffset equality compares the instant, so this checks the moment recorded and not
        // the offset.
        Assert.Equal((@"BTHHFENUM\BthHFPAudio\8&1", "001A7DDA7113", container, true, true, new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.FromHours(1))), (change.InstanceId, change.BluetoothAddress, change.ContainerId, change.OriginallyEnabled, change.ChangedByApp, change.RecordedAt));
    }

    [Fact]
    public void An_unreadable_settings_file_loads_as_defaults()
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        // The JSON is truncated. Load must return a new default AppSettings rather than throw.
        File.WriteAllText(SettingsStore.SettingsPath, "{ \"Changes\": [ not json");
        var loaded = store.Load();
        Assert.True(loaded.MinimizeToTray);
        Assert.Empty(loaded.Changes);
    }
}
