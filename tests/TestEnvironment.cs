using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BluetoothStereoLock.Tests;

/// <summary>
/// Before any test runs, the settings folder (LocalApplicationData follows XDG_DATA_HOME on Linux)
/// and the device stand-in's table are pointed at a temporary folder, so no test touches the user's
/// files. The stand-in reads DEVICE_TABLE from the native environment, hence setenv.
/// </summary>
internal static class TestEnvironment
{
    internal static readonly string Folder = Directory.CreateTempSubdirectory("stereoshield-tests").FullName;
    internal static readonly string DeviceTable = Path.Combine(Folder, "devices.tsv");
    private const string HfpGuid = "0000111e-0000-1000-8000-00805f9b34fb", A2dpGuid = "0000110b-0000-1000-8000-00805f9b34fb";

    [ModuleInitializer]
    internal static void Start() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder); setenv("DEVICE_TABLE", DeviceTable, 1); }
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    /// <summary>A device table line in the stand-in's columns; an empty value is a missing property.</summary>
    private static string Device(string id, string name, string service, string driver, string address, Guid container, string serviceGuid, string state) =>
        string.Join('\t', id, name, "MEDIA", service, driver, address, container.ToString("D"), serviceGuid, state);
    internal static string Hfp(string name, string address, Guid container, string state = "started") =>
        Device(@"BTHHFENUM\BthHFPAudio\8&" + name.Replace(" ", ""), name + " Hands-Free", "BthHFAud", "microsoft_bluetooth_hfp.inf", address, container, HfpGuid, state);
    internal static string A2dp(string name, string address, Guid container, string state = "started") =>
        Device(@"BTHENUM\{" + A2dpGuid + "}_" + name.Replace(" ", ""), name + " Stereo", "BthA2dp", "microsoft_bluetooth_a2dp_snk.inf", address, container, A2dpGuid, state);
    internal static string HfpId(string table, int line) => File.ReadAllLines(table)[line].Split('\t')[0];
    internal static string State(string table, int line) => File.ReadAllLines(table)[line].Split('\t')[8];
}
