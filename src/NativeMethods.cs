/*
 * Declares the SetupAPI and Configuration Manager entry points, flag values and device property
 * keys used to enumerate devices, read their properties and status, and disable or enable device
 * nodes. The cfgmgr32 calls return a CONFIGRET code to compare with CR_SUCCESS. The setupapi calls
 * return bool and set the last error for Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BluetoothStereoLock;

internal static class NativeMethods
{
    internal const uint DIGCF_ALLCLASSES = 0x00000004;
    internal const uint CR_SUCCESS = 0;
    internal const uint CM_DISABLE_PERSIST = 0x00000008;
    internal const uint DN_STARTED = 0x00000008;
    internal const uint CM_PROB_DISABLED = 0x00000016;
    /// <summary>
    /// The handle value SetupDiGetClassDevsW returns when it fails.
    /// </summary>
    internal static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);
    internal static readonly DEVPROPKEY Name = new("B725F130-47EF-101A-A5F1-02608C9EEBAC", 10);
    internal static readonly DEVPROPKEY FriendlyName = new("A45C254E-DF1C-4EFD-8020-67D146A850E0", 14);
    internal static readonly DEVPROPKEY Class = new("A45C254E-DF1C-4EFD-8020-67D146A850E0", 9);
    internal static readonly DEVPROPKEY Service = new("A45C254E-DF1C-4EFD-8020-67D146A850E0", 6);
    internal static readonly DEVPROPKEY ContainerId = new("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C", 2);
    internal static readonly DEVPROPKEY Parent = new("4340A6C5-93FA-4706-972C-7B648008A5A7", 8);
    internal static readonly DEVPROPKEY DriverInfPath = new("A8B865DD-2E3D-4094-AD97-E593A70C75D6", 5);
    internal static readonly DEVPROPKEY BluetoothAddress = new("2BD67D8B-8BEB-48D5-87E0-6CDA3428040A", 1);
    internal static readonly DEVPROPKEY BluetoothServiceGuid = new("2BD67D8B-8BEB-48D5-87E0-6CDA3428040A", 2);

    /// <summary>
    /// Sequential layout matches the native DEVPROPKEY, a format GUID plus a property id. The
    /// constructor parses the GUID string and throws FormatException if it is malformed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVPROPKEY { public Guid fmtid; public uint pid; public DEVPROPKEY(string guid, uint id) { fmtid = Guid.Parse(guid); pid = id; } }
    /// <summary>
    /// cbSize must be set to the marshalled size of this struct before SetupDiEnumDeviceInfo is
    /// called, or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA { public uint cbSize; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr hwndParent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] internal static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref SP_DEVINFO_DATA data, StringBuilder id, uint size, out uint required);
    /// <summary>
    /// A call with a null buffer and size 0 reports the needed size in required, so a second call
    /// can fill a buffer of that size.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    internal static extern bool SetupDiGetDevicePropertyW(IntPtr set, ref SP_DEVINFO_DATA data, ref DEVPROPKEY key, out uint type, byte[] buffer, uint size, out uint required, uint flags);
    [DllImport("setupapi.dll")] internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] internal static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);
    [DllImport("cfgmgr32.dll")] internal static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
    [DllImport("cfgmgr32.dll")] internal static extern uint CM_Disable_DevNode(uint devInst, uint flags);
    [DllImport("cfgmgr32.dll")] internal static extern uint CM_Enable_DevNode(uint devInst, uint flags);
    /// <summary>
    /// Formats a CONFIGRET code as hex for user messages, so 13 becomes "0xD".
    /// </summary>
    internal static string Error(uint code) => $"Windows device manager returned error 0x{code:X}.";
}
