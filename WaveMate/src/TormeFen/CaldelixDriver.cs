/*
 * Runs an external driver installer without blocking and reports its exit code, and asks WMI
 * whether a Plug and Play device matching a vendor and product ID reports a usable status. The two
 * methods share no state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TormeFen
{
    class CaldelixDriver
    {
        public Task<int> DriverInstall()
        {
            // Completes from the Exited handler with the installer's exit code, or from the catch
            // block with -1.
            var tcs = new TaskCompletionSource<int>();

            var installer = new Process
            {
                StartInfo = { FileName = "DriverInstaller.exe" },
                EnableRaisingEvents = true
            };

            // ExitCode is read before Dispose, since it can't be read from a disposed process.
            installer.Exited += (sender, args) =>
            {
                tcs.SetResult(installer.ExitCode);
                installer.Dispose();
            };

            try
            {
                // If Start throws, Exited never fires, so the task completes here with -1.
                installer.Start();
            }
            catch
            {
                if (installer != null) installer.Dispose();
                MessageBox.Show("Driver install error.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                tcs.SetResult(-1);
            }

            return tcs.Task;
        }

        public bool CheckDriverInstalled(string vid, string pid)
        {
            string hwid = "VID_" + vid + "&PID_" + pid;
            // Escapes backslashes and single quotes so the ID stays inside the quoted LIKE
            // pattern, e.g. vid "1234", pid "ABCD" gives "VID_1234&PID_ABCD".
            hwid = hwid.Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("Select Name, Description, Status from Win32_PnPEntity where DeviceID like '%" + hwid + "%'");
            ManagementObjectCollection collect = objSearcher.Get();
            if (collect == null || collect.Count == 0) return true;
            try
            {
                foreach (var device in collect)
                {
                    string status = ((ManagementObject)device).GetPropertyValue("Status").ToString();
                    // Any one matching device reporting OK, Degraded or Pred Fail returns true; an
                    // exception while reading Status falls through to false.
                    if (status.CompareTo("OK") == 0 || status.CompareTo("Degraded") == 0 || status.CompareTo("Pred Fail") == 0)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
