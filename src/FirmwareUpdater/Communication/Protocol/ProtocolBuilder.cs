/*
 * Builds request frames for the bootloader's TCP protocol and checks reply frames against the same
 * layout. Each Build*Request method packs its arguments low byte first into a payload and passes
 * it to BuildFrame. BuildFrame adds the two header bytes, the command, the 16-bit length and the
 * checksum from Checksum. ValidateResponse recomputes that checksum over a received frame. The
 * class keeps no state, so calls may come in any order.
 */
using System;
using System.Text;
using STMTCPClient.Language;

namespace FirmwareUpdater.Communication.Protocol
{
    /// <summary>
    /// 引导程序 TCP 协议帧（请求与应答格式相同）：
    /// 0x55 0xAA | 命令 | 负载长度 N（2 字节，小端） | 负载 N 字节 | 校验和（命令至负载末尾求和的低 8 位）
    /// 应答负载以 ACK(0x06) 或 NAK(0x15) 开头，其后为数据。
    /// </summary>
    public static class ProtocolBuilder
    {
        public const byte Header1 = 0x55;
        public const byte Header2 = 0xAA;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;

        public const byte CMD_TEST = 0x01;
        public const byte CMD_PCB_CHECK = 0x02;
        public const byte CMD_ERASE = 0x03;
        public const byte CMD_WRITE = 0x04;
        public const byte CMD_CRC = 0x05;
        public const byte CMD_RUN = 0x06;

        /// <summary>帧头 2 + 命令 1 + 长度 2 + 校验 1</summary>
        public const int FrameOverhead = 6;

        #region 请求

        /// <summary>TestConnection：负载为序列号（ASCII）</summary>
        public static byte[] BuildTestRequest(string serial)
        {
            // A null serial is sent as an empty payload. Example: serial "AB" gives 55 AA 01 02 00
            // 41 42 86, where 0x86 = 0x01 + 0x02 + 0x00 + 0x41 + 0x42.
            return BuildFrame(CMD_TEST, Encoding.ASCII.GetBytes(serial ?? ""));
        }

        /// <summary>CheckPcb：标志字节（是否要求序列号一致）、PCB Code、序列号</summary>
        public static byte[] BuildPcbCheckRequest(bool requireSameSerial, ushort pcbCode, string serial)
        {
            byte[] sn = Encoding.ASCII.GetBytes(serial ?? "");
            byte[] payload = new byte[3 + sn.Length];
            payload[0] = (byte)(requireSameSerial ? 1 : 0);
            // The PCB code goes low byte first, so 0x1234 is sent as 34 12 after the flag byte.
            payload[1] = (byte)pcbCode;
            payload[2] = (byte)(pcbCode >> 8);
            Buffer.BlockCopy(sn, 0, payload, 3, sn.Length);
            return BuildFrame(CMD_PCB_CHECK, payload);
        }

        /// <summary>Erase：固件大小（uint32）</summary>
        public static byte[] BuildEraseRequest(uint fileSize)
        {
            // The size goes low byte first; 0x00012345 becomes 45 23 01 00.
            return BuildFrame(CMD_ERASE, new[] { (byte)fileSize, (byte)(fileSize >> 8), (byte)(fileSize >> 16), (byte)(fileSize >> 24) });
        }

        /// <summary>Write：块序号（uint16）+ 块数据</summary>
        public static byte[] BuildWriteRequest(int index, byte[] data)
        {
            // Only the low 16 bits of index are sent. data must not be null, since its Length is
            // read here.
            byte[] payload = new byte[2 + data.Length];
            payload[0] = (byte)index;
            payload[1] = (byte)(index >> 8);
            Buffer.BlockCopy(data, 0, payload, 2, data.Length);
            return BuildFrame(CMD_WRITE, payload);
        }

        /// <summary>VerifyCrc：期望的 CRC</summary>
        public static byte[] BuildCrcRequest(ushort crc)
        {
            return BuildFrame(CMD_CRC, new[] { (byte)crc, (byte)(crc >> 8) });
        }

        /// <summary>Run：无负载</summary>
        public static byte[] BuildRunRequest()
        {
            return BuildFrame(CMD_RUN, new byte[0]);
        }

        private static byte[] BuildFrame(byte cmd, byte[] payload)
        {
            // The length field holds payload.Length in two bytes, low byte first, so an empty
            // payload gives a 6-byte frame.
            byte[] frame = new byte[payload.Length + FrameOverhead];
            frame[0] = Header1;
            frame[1] = Header2;
            frame[2] = cmd;
            frame[3] = (byte)payload.Length;
            frame[4] = (byte)(payload.Length >> 8);
            Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
            // The checksum covers the command, the length and the payload, but not the header or
            // itself.
            frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);
            return frame;
        }

        /// <summary>第 2 字节至 end - 1 字节求和的低 8 位</summary>
        private static byte Checksum(byte[] frame, int end)
        {
            int sum = 0;
            // Summing into an int and casting to byte keeps the low 8 bits; a sum of 0x1A3 gives
            // 0xA3.
            for (int i = 2; i < end; i++) sum += frame[i];
            return (byte)sum;
        }

        #endregion

        #region 应答校验

        /// <summary>
        /// 校验应答帧：至少 7 字节、帧头正确、长度字段与帧长一致、校验和正确。
        /// </summary>
        public static bool ValidateResponse(byte[] data, int length, out string error)
        {
            error = null;
            // Seven bytes is the 6-byte overhead plus at least the ACK/NAK byte. The length check
            // comes first and short-circuits, so data[3] and data[4] are read only when there are
            // enough bytes. The length field plus 6 must equal length exactly, so extra trailing
            // bytes also fail. ACK versus NAK is not checked here.
            if (data == null || length < FrameOverhead + 1 || data[0] != Header1 || data[1] != Header2
                || data[3] + (data[4] << 8) + FrameOverhead != length)
            {
                error = LanguageHelper.SysLang.Err_Frame;
                return false;
            }
            // This is reached only for well-formed frames, so data[length - 1] is the received
            // checksum byte.
            if (Checksum(data, length - 1) != data[length - 1])
            {
                error = LanguageHelper.SysLang.Err_CheckSum;
                return false;
            }
            return true;
        }

        #endregion
    }
}
