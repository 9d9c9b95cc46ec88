/*
 * Tests DeviceManager directly against the shared DeviceTable file. Each test writes its device
 * lines through the Discover helper, then checks the headsets built from them, IsEnabled, or the
 * effect of SetEnabled on the table's state column.
 */
namespace BluetoothStereoLock.Tests;

/// <summary>The app's own DeviceManager against tables written to the stand-in's DEVICE_TABLE.</summary>
public class DeviceManagerTests
{
    private static readonly Guid Studio = Guid.NewGuid(), CarKit = Guid.NewGuid(), Other = Guid.NewGuid();

    private static IReadOnlyList<Headset> Discover(params string[] devices) { File.WriteAllLines(TestEnvironment.DeviceTable, devices); return new DeviceManager().Discover(); }

    [Fact]
    public void Discover_pairs_each_safe_hands_free_node_with_the_stereo_node_of_its_container()
    {
        var found = Discover(
            TestEnvironment.A2dp("Other", "0044AABBCCDD", Other),
            TestEnvironment.Hfp("Studio Headphones", "001A7DDA7113", Studio),
            TestEnvironment.Hfp("Car Kit", "0022A0B1C2D3", CarKit, "disabled"),
            TestEnvironment.A2dp("Studio Headphones", "001A7DDA7113", Studio, "disabled"),
            TestEnvironment.Hfp("Studio Headphones Second", "001A7DDA7113", Studio));
        Assert.Collection(found,
            carKit => Assert.Equal(("Car Kit", CarKit, "0022A0B1C2D3", null, false, false), (carKit.DisplayName, carKit.ContainerId, carKit.BluetoothAddress, carKit.A2dpInstanceId, carKit.HfpEnabled, carKit.A2dpEnabled)),
            studio => Assert.Equal(("Studio Headphones", TestEnvironment.HfpId(TestEnvironment.DeviceTable, 1), TestEnvironment.HfpId(TestEnvironment.DeviceTable, 3), true, false), (studio.DisplayName, studio.HfpInstanceId, studio.A2dpInstanceId, studio.HfpEnabled, studio.A2dpEnabled)));
    }

    [Theory]
    [InlineData(2, "AUDIOENDPOINT")]
    [InlineData(3, "BthA2dp")]
    [InlineData(4, "oem42.inf")]
    [InlineData(5, " ")]
    [InlineData(7, "0000110b-0000-1000-8000-00805f9b34fb")]
    [InlineData(0, @"BTHENUM\BthHFPAudio\8&Studio")]
    public void Discover_leaves_out_a_hands_free_node_that_fails_a_safety_check(int column, string value)
    {
        // By TestEnvironment.Device the columns are 0 instance id, 2 class, 3 service, 4 driver, 5
        // address and 7 service GUID. Each case swaps one column for a wrong value, such as the
        // stereo service GUID in column 7 or a BTHENUM id in column 0, and the node must then be
        // dropped.
        var device = TestEnvironment.Hfp("Studio", "001A7DDA7113", Studio).Split('\t');
        device[column] = value;
        Assert.Empty(Discover(string.Join('\t', device)));
    }

    [Fact]
    public void IsEnabled_is_true_only_for_a_started_device()
    {
        Discover(TestEnvironment.Hfp("Started", "001A7DDA7113", Studio), TestEnvironment.Hfp("Disabled", "0022A0B1C2D3", CarKit, "disabled"), TestEnvironment.Hfp("Absent", "0044AABBCCDD", Other, "absent"));
        // Indexes 0 to 2 follow the written lines, so the expected flags are started, disabled and
        // absent in that order.
        Assert.Equal([true, false, false], Enumerable.Range(0, 3).Select(i => DeviceManager.IsEnabled(TestEnvironment.HfpId(TestEnvironment.DeviceTable, i))));
    }

    [Fact]
    public void SetEnabled_false_turns_the_device_off()
    {
        var id = Discover(TestEnvironment.Hfp("Studio", "001A7DDA7113", Studio)).Single().HfpInstanceId;
        DeviceManager.SetEnabled(id, false);
        Assert.False(DeviceManager.IsEnabled(id));
        // Checked both through IsEnabled and in column 8 of the table itself.
        Assert.Equal("disabled", TestEnvironment.State(TestEnvironment.DeviceTable, 0));
    }

    [Fact]
    public void SetEnabled_on_an_absent_device_says_it_is_not_available()
    {
        // Discover still lists an absent node, which is how the test gets an id to pass to
        // SetEnabled.
        var id = Discover(TestEnvironment.Hfp("Studio", "001A7DDA7113", Studio, "absent")).Single().HfpInstanceId;
        var error = Assert.Throws<InvalidOperationException>(() => DeviceManager.SetEnabled(id, true));
        // The helper chooses exit code 13 by this message prefix.
        Assert.StartsWith("The headset is not currently available.", error.Message);
        Assert.EndsWith("error 0xD.", error.Message);
    }
}
