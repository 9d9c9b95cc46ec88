/*
 * Stores AppSettings as indented JSON and appends timestamped lines to an activity log, both in
 * the user's local application data folder. It also adds or removes a per-user Run registry value
 * for startup.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace BluetoothStereoLock;

public sealed class SettingsStore
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StereoShield");
    public static readonly string SettingsPath = Path.Combine(Folder, "settings.json");
    public static readonly string LogPath = Path.Combine(Folder, "activity.log");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public AppSettings Load()
    {
        // A missing, null or unreadable file gives default settings instead of an exception.
        try { return File.Exists(SettingsPath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new() : new(); }
        catch { return new(); }
    }
    public void Save(AppSettings value) { Directory.CreateDirectory(Folder); File.WriteAllText(SettingsPath, JsonSerializer.Serialize(value, JsonOptions)); }
    public void Log(string message) { Directory.CreateDirectory(Folder); File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O}  {message}{Environment.NewLine}"); }
    public void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
        // The path is quoted so that spaces survive, and --tray is added. Disabling ignores a
        // value that is already missing.
        if (enabled) key.SetValue("StereoShield", "\"" + Environment.ProcessPath + "\" --tray");
        else key.DeleteValue("StereoShield", throwOnMissingValue: false);
    }
}
