// Part of the device stand-in: writes a firmware file as the firmware's build would, since no
// real firmware file can be had here.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>
    /// Firmware file: data blocks of 512 bytes, then a 41-byte info block (PCB code, CRC of the
    /// data, default IP, 6-character serial, 16-byte coded block with the serial at bytes 4–9).
    /// </summary>
    public static class FirmwareImage
    {
        public const int BlockSize = 512;

        /// <summary>Writes the file and returns its data, the image that the flash must end up holding.</summary>
        public static byte[] Write(string file, string serial, ushort pcbCode, int blocks)
        {
            byte[] data = new byte[blocks * BlockSize];
            new Random(serial.GetHashCode()).NextBytes(data);
            ushort crc = Crc16(data);

            byte[] info = new byte[41];
            info[0] = (byte)pcbCode;
            info[1] = (byte)(pcbCode >> 8);
            info[2] = (byte)crc;
            info[3] = (byte)(crc >> 8);
            Encoding.ASCII.GetBytes("127.0.0.1".PadRight(15)).CopyTo(info, 4);
            byte[] sn = Encoding.ASCII.GetBytes(serial.PadRight(6).Substring(0, 6));
            sn.CopyTo(info, 19);

            // The coded serial block, in the file format's own encoding.
            byte[] block = new byte[16];
            sn.CopyTo(block, 4);
            byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
            key[3] = (byte)(pcbCode >> 8);
            key[1] = (byte)pcbCode;
            using (var aes = Aes.Create())
            {
                aes.KeySize = 128;
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.CreateEncryptor().TransformFinalBlock(block, 0, 16).CopyTo(info, 25);
            }

            using (var stream = File.Create(file))
            {
                stream.Write(data, 0, data.Length);
                stream.Write(info, 0, info.Length);
            }
            return data;
        }

        /// <summary>CRC-16/MODBUS (polynomial 0xA001 reflected, initial value 0xFFFF).</summary>
        public static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
