/*
 * Holds the decoded header values and raw samples of one waveform file as public fields, with no
 * logic of its own. Version starts as a four-byte array, while the strings and RawData stay null
 * until a reader fills them.
 */
using System;

namespace WaveMate
{
    /// <summary>
    /// Decoded header of a .caldelix waveform file (see FormTdr.LoadCaldelixFile) and its samples.
    /// </summary>
    public class CaldelixFileHeader
    {
        public string Filename;
        public string Modelname;
        public int Modeltype;
        public float Step;
        public byte[] Version = new byte[4];
        public DateTime Filetime;
        public UInt32 Uid;
        public int Unit;
        public float Pulse;
        public float Vop;
        public int Zo;
        public float Thres;
        public int ZoomX;
        public int ZoomY;
        public int OffsetX;
        public int OffsetY;
        public int Cursor1;
        public int Cursor2;
        public int ZeroPoint;
        public int MaxPoint;
        public int MaxVal;
        public double MaxValF;
        public float Ground;
        public ushort[] RawData;
    }
}
