// Stand-in for DriverInstaller.exe (the device driver installer WaveMate starts from its folder):
// marks the driver of every registered USB device as installed, i.e. sets Status = "OK" on each
// instance key under HKLM\SYSTEM\CurrentControlSet\Enum\USB whose "Device Parameters" names a
// device interface (DeviceInterfaceGUIDs), then exits 0.
using System;
using Microsoft.Win32;

namespace DriverInstaller
{
    static class Program
    {
        static int Main()
        {
            using (var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                foreach (string hwid in usb == null ? new string[0] : usb.GetSubKeyNames())
                    using (var hwKey = usb.OpenSubKey(hwid))
                        foreach (string inst in hwKey == null ? new string[0] : hwKey.GetSubKeyNames())
                            using (var key = hwKey.OpenSubKey(inst, true))
                            using (var parameters = key == null ? null : key.OpenSubKey("Device Parameters"))
                            {
                                if (parameters == null || parameters.GetValue("DeviceInterfaceGUIDs") == null) continue;
                                if ((key.GetValue("Status") as string) == "OK") continue;
                                key.SetValue("Status", "OK");
                                Console.WriteLine("Driver installed: USB\\" + hwid + "\\" + inst);
                            }
            return 0;
        }
    }
}
