// The driver check of Sync Device (TormeFen.CaldelixDriver, through the System.Management stand-in)
// and its Install Driver job (DriverInstaller.exe), on a PnP key written as the device stand-in does.
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using TormeFen;
using Xunit;

namespace Tests
{
    public class ManagementTests : IDisposable
    {
        // A PID of its own, so no other test's device matches.
        const string Vid = "0B6A", Pid = "7E57";
        const string HwKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_" + Vid + "&PID_" + Pid;

        public ManagementTests()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(HwKey + @"\CALDELIX_7E570001"))
            using (var parameters = key.CreateSubKey("Device Parameters"))
            {
                key.SetValue("DeviceDesc", "CALDELIX TDR");
                key.SetValue("FriendlyName", "CALDELIX TDR");
                key.SetValue("Status", "Error");
                parameters.SetValue("DeviceInterfaceGUIDs", new[] { "{CAFE0425-F681-48DC-B93F-9744DFEF7F39}" });
            }
        }

        public void Dispose() => Registry.LocalMachine.DeleteSubKeyTree(HwKey, false);

        [Fact]
        public async Task DriverMissingUntilDriverInstallerRuns()
        {
            var driver = new CaldelixDriver();
            Assert.False(driver.CheckDriverInstalled(Vid, Pid));
            Assert.True(driver.CheckDriverInstalled(Vid, "7E58")); // no such device counts as installed

            var install = driver.DriverInstall(); // DriverInstaller.exe from the working folder
            Assert.Same(install, await Task.WhenAny(install, Task.Delay(60000)));
            Assert.Equal(0, await install);
            Assert.True(driver.CheckDriverInstalled(Vid, Pid));
        }
    }
}
