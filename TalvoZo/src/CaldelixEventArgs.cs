using System;

namespace TalvoZo
{
    /// <summary>
    /// Progress of a running update, listing or transfer, in percent.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public int Progress { get; set; }
    }

    /// <summary>
    /// Result code (DC_SUCCESS, DC_FAIL, DC_DENY) of a finished listing or transfer.
    /// </summary>
    public class CompleteEventArgs : EventArgs
    {
        public byte Code { get; set; }
    }
}
