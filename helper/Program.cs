namespace BluetoothStereoLock;
/// <summary>
/// The administrator helper that ElevatedCommand starts elevated. It makes one change, the Hands-Free
/// device on or off, and only after Discover lists that device again for the same address and
/// container, so the app's safety checks hold at the moment of the change. Exit codes are the ones
/// ElevatedCommand reads: 0 done, 10 invalid request, 11 no administrator rights, 12 safety check
/// failed, 13 device not available, 1 any other failure.
/// </summary>
internal static class Program{
 private static int Main(string[] args){var options=new Dictionary<string,string>();for(var i=0;i+1<args.Length;i+=2)if(args[i] is "--action" or "--instance" or "--address" or "--container")options[args[i]]=args[i+1];else return 10;if(args.Length%2!=0||options.Count!=4||options["--action"] is not ("enable-hfp" or "disable-hfp")||string.IsNullOrEmpty(options["--instance"])||string.IsNullOrEmpty(options["--address"])||!Guid.TryParse(options["--container"],out var container))return 10;var id=options["--instance"];if(!new DeviceManager().Discover().Any(h=>h.HfpInstanceId.Equals(id,StringComparison.OrdinalIgnoreCase)&&h.BluetoothAddress==options["--address"]&&h.ContainerId==container))return 12;try{DeviceManager.SetEnabled(id,options["--action"]=="enable-hfp");return 0;}catch(InvalidOperationException ex){return ex.Message.StartsWith("The headset is not currently available")?13:ex.Message.StartsWith("Administrator permission")?11:1;}}
}
