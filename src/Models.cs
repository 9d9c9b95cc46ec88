/*
 * Plain data shapes: Headset is a snapshot of a discovered device, AppSettings is what
 * SettingsStore writes as JSON, and DeviceChange remembers one endpoint's state before the lock
 * changed it.
 */
using System;
using System.Collections.Generic;

namespace BluetoothStereoLock;

public sealed record Headset(
    string DisplayName,
    Guid ContainerId,
    string BluetoothAddress,
    string HfpInstanceId,
    string? A2dpInstanceId,
    bool HfpEnabled,
    bool A2dpEnabled);

public sealed class AppSettings
{
    public Guid? SelectedContainerId { get; set; }
    public string? SelectedBluetoothAddress { get; set; }
    public string? SelectedName { get; set; }
    public bool LockDesired { get; set; }
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public List<DeviceChange> Changes { get; set; } = new();
}

public sealed class DeviceChange
{
    public required string InstanceId { get; set; }
    public required string BluetoothAddress { get; set; }
    public Guid ContainerId { get; set; }
    /// <summary>
    /// OriginallyEnabled holds the state before the first lock, and ChangedByApp decides whether a
    /// restore touches the endpoint.
    /// </summary>
    public bool OriginallyEnabled { get; set; }
    public bool ChangedByApp { get; set; }
    public DateTimeOffset RecordedAt { get; set; }
}
