using System;
using System.Collections.Generic;

namespace TalvoZo
{
    /// <summary>
    /// Frame format and commands shared by CaldelixUsb and CaldelixSerial.
    /// A frame is three header bytes, the message length (offset 3), the message and one check
    /// byte: a 1-byte message gives the shortest frame, 6 bytes.
    /// </summary>
    public class CaldelixProtocol
    {
        public readonly byte[] HEADER = { 0xCA, 0x1D, 0x5E };
        public readonly int MIN_FRAME_LENGTH = 6;

        // Commands (first and only byte of a request frame)
        public readonly int COMMAND_HANDSHAKE = 0x10;
        public readonly int COMMAND_SYSTEMUPDATE = 0x20;
        public readonly int COMMAND_FILELIST = 0x30;
        public readonly int COMMAND_FILETRANSFER = 0x40;
        public readonly int COMMAND_REMOTECONTROL = 0x50;

        // Answers
        public readonly byte A_ACK = 0x06;
        public readonly byte A_NOACK = 0x15;
        public readonly byte A_END = 0x04;
        public readonly byte A_BUSY = 0x07;

        // 메시지를 프레임으로 구성
        public byte[] MakeFrame(byte[] msg, int len)
        {
            return MakeFrame(new byte[0], 0, msg, len);
        }

        // 헤드(패킷 인덱스)와 메시지를 하나의 프레임으로 구성
        public byte[] MakeFrame(byte[] head, int headLen, byte[] msg, int msgLen)
        {
            int length = headLen + msgLen;
            byte[] frame = new byte[length + 5];
            Array.Copy(HEADER, frame, 3);
            frame[3] = (byte)length;
            Array.Copy(head, 0, frame, 4, headLen);
            Array.Copy(msg, 0, frame, 4 + headLen, msgLen);
            frame[frame.Length - 1] = Crc8(frame, 3, length + 1);
            return frame;
        }

        // index에서 시작하는 완전한 프레임인지 검사 (crc -1: 프레임 자체의 CRC로 검사)
        public bool VerifyFrame(List<byte> buffer, int index, int crc)
        {
            if (buffer == null || index < 0 || index + 4 > buffer.Count)
                return false;
            for (int i = 0; i < 3; i++)
            {
                if (buffer[index + i] != HEADER[i])
                    return false;
            }
            int length = buffer[index + 3];
            if (index + length + 5 > buffer.Count)
                return false;
            byte[] frame = buffer.GetRange(index, length + 5).ToArray();
            byte check = frame[length + 4];
            if (crc == -1)
                return check == Crc8(frame, 3, length + 1);
            return check == (byte)crc;
        }

        // 4바이트 챌린지로부터 4바이트 키 생성
        public UInt32 GetKey(byte[] challenge)
        {
            UInt32 key = BitConverter.ToUInt32(challenge, 0) ^ 0x5A3C96E1;
            key = (key << 7) | (key >> 25);
            return key * 0x9E3779B1;
        }

        // CRC-8 (polynomial 0x07) over the length byte and the message
        private byte Crc8(byte[] data, int offset, int count)
        {
            byte crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
            }
            return crc;
        }
    }
}
