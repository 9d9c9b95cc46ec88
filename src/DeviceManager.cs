/*
 * Finds Bluetooth headsets by listing every device node through SetupAPI, keeping Hands-Free audio
 * nodes bound to the Microsoft HFP driver and pairing each with the A2DP node that shares its
 * container id. IsEnabled and SetEnabled find a node by instance id through the configuration
 * manager, then read or change its state. ElevatedCommand does the change indirectly: it runs a
 * helper executable from the app folder with the runas verb and turns its exit code into a
 * message.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using static BluetoothStereoLock.NativeMethods;
using System.Text;
namespace BluetoothStereoLock;
/// <summary>
/// Holds no state, so each Discover call enumerates devices again, and each Headset carries the
/// enabled flags read at that moment.
/// </summary>
public sealed class DeviceManager{
 /// <summary>
 /// These are compared, ignoring case, with a node's BluetoothServiceGuid, which Enumerate formats
 /// with "D" (hyphenated, no braces).
 /// </summary>
 private const string HfpServiceGuid="0000111e-0000-1000-8000-00805f9b34fb", A2dpServiceGuid="0000110b-0000-1000-8000-00805f9b34fb";
 /// <summary>
 /// Replace removes " Hands-Free" anywhere in the name, so "Buds Hands-Free" becomes "Buds". With
 /// no A2DP partner, the A2DP id is null and its enabled flag is false. For duplicates with the
 /// same container and address, the first entry wins.
 /// </summary>
 public IReadOnlyList<Headset> Discover(){var nodes=Enumerate();var hfps=nodes.Where(IsSafeHfp).ToList();var results=new List<Headset>();foreach(var hfp in hfps){var a2dp=nodes.FirstOrDefault(n=>n.ContainerId==hfp.ContainerId&&IsA2dp(n));var name=hfp.Name.Replace(" Hands-Free","",StringComparison.OrdinalIgnoreCase).Trim();results.Add(new(name,hfp.ContainerId,hfp.Address,hfp.Id,a2dp?.Id,hfp.Enabled,a2dp?.Enabled??false));}return results.GroupBy(x=>(x.ContainerId,x.BluetoothAddress)).Select(g=>g.First()).OrderBy(x=>x.DisplayName).ToList();}
 /// <summary>
 /// A node counts as enabled only if it was located, its status query succeeded, DN_STARTED is set
 /// and its problem code is not CM_PROB_DISABLED; any failure reads as disabled rather than throwing.
 /// </summary>
 public static bool IsEnabled(string id){if(CM_Locate_DevNodeW(out var inst,id,0)!=CR_SUCCESS)return false;return CM_Get_DevNode_Status(out var status,out var problem,inst,0)==CR_SUCCESS&&(status&DN_STARTED)!=0&&problem!=CM_PROB_DISABLED;}
 /// <summary>
 /// Disable passes CM_DISABLE_PERSIST (0x00000008) while enable passes none. Result 51 is reported
 /// as missing administrator rights, and every other nonzero result gets the generic message.
 /// </summary>
 public static void SetEnabled(string id,bool enabled){var loc=CM_Locate_DevNodeW(out var inst,id,0);if(loc!=CR_SUCCESS)throw new InvalidOperationException("The headset is not currently available. Power it on and try again. "+Error(loc));var result=enabled?CM_Enable_DevNode(inst,0):CM_Disable_DevNode(inst,CM_DISABLE_PERSIST);if(result!=CR_SUCCESS)throw new InvalidOperationException((result==51?"Administrator permission is required. ":"Windows could not change the Hands-Free device. ")+Error(result));}
 /// <summary>
 /// All six checks must pass. Nodes without a Bluetooth address or outside the
 /// BTHHFENUM\BthHFPAudio\ instance prefix are rejected, which keeps disable requests on Hands-Free
 /// nodes.
 /// </summary>
 private static bool IsSafeHfp(Node n)=>n.Class.Equals("MEDIA",StringComparison.OrdinalIgnoreCase)&&n.Service.Equals("BthHFAud",StringComparison.OrdinalIgnoreCase)&&n.Driver.Contains("microsoft_bluetooth_hfp.inf",StringComparison.OrdinalIgnoreCase)&&n.ServiceGuid.Equals(HfpServiceGuid,StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(n.Address)&&n.Id.StartsWith(@"BTHHFENUM\BthHFPAudio\",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Unlike the HFP filter, this checks neither address nor instance id, because the node is matched
 /// only by container id.
 /// </summary>
 private static bool IsA2dp(Node n)=>n.Class.Equals("MEDIA",StringComparison.OrdinalIgnoreCase)&&n.Service.Equals("BthA2dp",StringComparison.OrdinalIgnoreCase)&&n.Driver.Contains("microsoft_bluetooth_a2dp",StringComparison.OrdinalIgnoreCase)&&n.ServiceGuid.Equals(A2dpServiceGuid,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// DIGCF_ALLCLASSES requests every device class. A node whose instance id cannot be read is
 /// skipped, and the name falls back from friendly name to name to instance id.
 /// </summary>
 private static List<Node> Enumerate(){var set=SetupDiGetClassDevsW(IntPtr.Zero,null,IntPtr.Zero,DIGCF_ALLCLASSES);if(set==INVALID_HANDLE_VALUE)return[];var list=new List<Node>();try{for(uint i=0;;i++){var info=new SP_DEVINFO_DATA{cbSize=(uint)Marshal.SizeOf<SP_DEVINFO_DATA>()};if(!SetupDiEnumDeviceInfo(set,i,ref info))break;var sb=new StringBuilder(1024);if(!SetupDiGetDeviceInstanceIdW(set,ref info,sb,1024,out _))continue;list.Add(new(sb.ToString(),Str(set,ref info,FriendlyName)??Str(set,ref info,Name)??sb.ToString(),Str(set,ref info,Class)??"",Str(set,ref info,Service)??"",Str(set,ref info,DriverInfPath)??"",Str(set,ref info,BluetoothAddress),GuidValue(set,ref info,ContainerId),GuidValue(set,ref info,BluetoothServiceGuid).ToString("D"),Status(info.DevInst)));}}finally{SetupDiDestroyDeviceInfoList(set);}return list;}
 /// <summary>
 /// Uses the same rule as IsEnabled but takes the devnode handle from enumeration, so no locate
 /// call is needed.
 /// </summary>
 private static bool Status(uint dn)=>CM_Get_DevNode_Status(out var s,out var p,dn,0)==CR_SUCCESS&&(s&DN_STARTED)!=0&&p!=CM_PROB_DISABLED;
 /// <summary>
 /// The first call passes no buffer and only asks for the byte size. Sizes under 2 or over 65536
 /// give null. A size of 10 is read as 5 UTF-16 units, and trailing NULs are trimmed.
 /// </summary>
 private static string? Str(IntPtr set,ref SP_DEVINFO_DATA d,DEVPROPKEY key){SetupDiGetDevicePropertyW(set,ref d,ref key,out _,null,0,out var req,0);if(req is < 2 or > 65536)return null;var buf=new byte[req];if(!SetupDiGetDevicePropertyW(set,ref d,ref key,out _,buf,req,out _,0))return null;return Encoding.Unicode.GetString(buf).TrimEnd('\0');}
 /// <summary>
 /// A failed read gives Guid.Empty, whose "D" form matches neither service GUID, so the node passes
 /// no filter.
 /// </summary>
 private static Guid GuidValue(IntPtr set,ref SP_DEVINFO_DATA d,DEVPROPKEY key){var buf=new byte[16];return SetupDiGetDevicePropertyW(set,ref d,ref key,out _,buf,16,out _,0)?new Guid(buf):Guid.Empty;}
 /// <summary>
 /// Enabled is a snapshot taken when the node is enumerated.
 /// </summary>
 private sealed record Node(string Id,string Name,string Class,string Service,string Driver,string? Address,Guid ContainerId,string ServiceGuid,bool Enabled);
}
/// <summary>
/// Only Action "enable" turns into enable-hfp. Any other value is sent to the helper as
/// disable-hfp.
/// </summary>
internal sealed record ActionRequest(string Action,string InstanceId,string Address,Guid ContainerId);
/// <summary>
/// UseShellExecute is required for the runas verb, which makes Windows show the elevation prompt.
/// Exit code 0 means success, codes 10 to 13 get specific messages and any other code gets a
/// generic one. Win32 error 1223 (ERROR_CANCELLED) is raised when the prompt is declined.
/// </summary>
internal static class ElevatedCommand{internal static async Task RunElevatedAsync(ActionRequest request){var helper=Path.Combine(AppContext.BaseDirectory,"StereoShield.DeviceHelper.exe");if(!File.Exists(helper))throw new InvalidOperationException("StereoShield’s administrator helper is missing. Reinstall StereoShield and try again.");try{var psi=new ProcessStartInfo(helper){UseShellExecute=true,Verb="runas"};psi.ArgumentList.Add("--action");psi.ArgumentList.Add(request.Action=="enable"?"enable-hfp":"disable-hfp");psi.ArgumentList.Add("--instance");psi.ArgumentList.Add(request.InstanceId);psi.ArgumentList.Add("--address");psi.ArgumentList.Add(request.Address);psi.ArgumentList.Add("--container");psi.ArgumentList.Add(request.ContainerId.ToString("D"));using var process=Process.Start(psi)??throw new InvalidOperationException("Windows could not start StereoShield’s administrator helper.");await process.WaitForExitAsync();if(process.ExitCode!=0)throw new InvalidOperationException(process.ExitCode switch{10=>"StereoShield rejected an invalid device request. Nothing was changed.",11=>"Administrator permission is required to change the headset’s Hands-Free device.",12=>"Safety check failed because Windows no longer identifies this as the selected Bluetooth Hands-Free device. Nothing was changed.",13=>"The headset is not currently available. Power it on, reconnect it, and try again.",_=>"Windows could not change the selected headset’s Hands-Free device. Nothing else was changed."});}catch(System.ComponentModel.Win32Exception ex)when(ex.NativeErrorCode==1223){throw new InvalidOperationException("No changes were made because administrator permission was canceled.");}}}
