using System.Windows;
namespace BluetoothStereoLock;public partial class FaqWindow:Window{public FaqWindow(){InitializeComponent();}private void Close_Click(object s,RoutedEventArgs e)=>Close();}
