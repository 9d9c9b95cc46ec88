/*
 * Runs the built administrator helper as its own dotnet process and checks both its exit code and
 * the state column it leaves in the device table. Each test gets a fresh table from the
 * constructor, so a disable in one test never reaches another.
 */
using System.Diagnostics;

namespace BluetoothStereoLock.Tests;

/// <summary>
/// The built administrator helper, run as a process with the arguments ElevatedCommand passes, on a
/// table of its own through the device stand-in.
/// </summary>
public class DeviceHelperTests
{
    private static readonly Guid Studio = Guid.NewGuid();
    /// <summary>
    /// A new file name per instance; xUnit builds one instance per test, so each test writes and
    /// reads its own table.
    /// </summary>
    private readonly string table = Path.Combine(TestEnvironment.Folder, Guid.NewGuid() + ".tsv");

    public DeviceHelperTests() => File.WriteAllLines(table, [TestEnvironment.Hfp("Studio", "001A7DDA7113", Studio), TestEnvironment.A2dp("Studio", "001A7DDA7113", Studio)]);

    private int Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "StereoShield.DeviceHelper.dll") } };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Points the helper at this test's table rather than the shared DeviceTable file.
        start.Environment["DEVICE_TABLE"] = table;
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }
    private int Run(string action, string address) => Run("--action", action, "--instance", TestEnvironment.HfpId(table, 0), "--address", address, "--container", Studio.ToString("D"));

    [Fact]
    public void Disable_then_enable_switches_only_the_hands_free_node()
    {
        Assert.Equal(0, Run("disable-hfp", "001A7DDA7113"));
        Assert.Equal(("disabled", "started"), (TestEnvironment.State(table, 0), TestEnvironment.State(table, 1)));
        Assert.Equal(0, Run("enable-hfp", "001A7DDA7113"));
        Assert.Equal(("started", "started"), (TestEnvironment.State(table, 0), TestEnvironment.State(table, 1)));
    }

    [Fact]
    public void A_request_for_another_address_fails_the_safety_check_and_changes_nothing()
    {
        Assert.Equal(12, Run("disable-hfp", "0022A0B1C2D3"));
        Assert.Equal("started", TestEnvironment.State(table, 0));
    }

    /// <summary>
    /// Without --container only six arguments arrive and three options are collected, so the count
    /// check returns 10.
    /// </summary>
    [Fact]
    public void A_request_with_an_option_missing_is_invalid() => Assert.Equal(10, Run("--action", "disable-hfp", "--instance", TestEnvironment.HfpId(table, 0), "--address", "001A7DDA7113"));

    [Fact]
    public void An_absent_device_is_not_available()
    {
        // The absent node still passes rediscovery, since the expected code is 13 and not 12; the
        // request reaches SetEnabled, whose not-available message the helper maps to 13.
        File.WriteAllLines(table, [TestEnvironment.Hfp("Studio", "001A7DDA7113", Studio, "absent")]);
        Assert.Equal(13, Run("enable-hfp", "001A7DDA7113"));
    }
}
