/*
 * Carries the MID, UID and FWV strings that FormDevice reports through DeviceInfoReady when it
 * closes.
 */
using System;

namespace WaveMate
{
    public class DeviceInfoReadyEventArgs : EventArgs
    {
        public String MID { get; set; }
        public String UID { get; set; }
        public String FWV { get; set; }

        public DeviceInfoReadyEventArgs()
        {
        }
    }
}
