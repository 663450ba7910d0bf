/*
 * Reads local firmware .bin files into FirmwareFileInfo. LoadFiles builds each device's file path
 * from its FileSerialNumber and passes its Firmware to ParseFile. ParseFile splits the file into
 * 512-byte reads: blocks of 256 bytes or more become HexList entries, and a short final block of
 * 25 to 255 bytes is read as the parameter header. When the header has 16 more bytes,
 * GetSerialLine AES-decrypts them with a key built from the parsed PCB code and may replace the
 * serial number. The outcome is reported through FileIsOK and a comma-separated ErrMessage.
 */
using FirmwareUpdater.Models;
using STMTCPClient.Language;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FirmwareUpdater.Utilities
{
    /// <summary>
    /// 固件文件解析器
    /// 负责从本地文件中读取固件信息（PCB Code、CRC、File SN 等）
    /// </summary>
    public class FirmwareParser
    {
        /// <summary>
        /// 为设备列表批量加载固件文件信息
        /// </summary>
        public static void LoadFiles(ref IEnumerable<DeviceInfo> devices, string path) // 加载本地固件文件
        {
            if (devices == null) return;
            foreach (var d in devices)
            {
                if (d == null) continue;
                // Devices without a FileSerialNumber are skipped and keep their previous Firmware
                // values. For example, path C:\fw with serial 123456 gives C:\fw\123456.bin, and
                // ParseFile may then rewrite FileSerialNumber from that file.
                if (!string.IsNullOrEmpty(d.Firmware.FileSerialNumber))
                {
                    ParseFile(path + "\\" + d.Firmware.FileSerialNumber + ".bin", ref d.Firmware);
                }
            }
        }

        /// <summary>
        /// 解析单个固件文件，提取 PCB Code、CRC、File SN 等信息
        /// </summary>
        public static bool ParseFile(string LocalFile, ref FirmwareFileInfo info)
        {
            // Defaults are set first, so the early return leaves FileIsOK false and ErrMessage
            // naming the file followed by the missing-file text.
            info.FileIsOK = false;
            info.ErrMessage = LocalFile + "," + LanguageHelper.SysLang.Nofile;
            info.DefaultIP = "";

            if (!File.Exists(LocalFile))
            {
                // Only HexList is cleared on this path; Crc, PcbCode, FileSize and
                // FileSerialNumber keep the values from any earlier parse.
                info.HexList.Clear();
                return false;
            }

            // From here on, ErrMessage starts with the bare file name and gathers details below.
            info.ErrMessage = Path.GetFileName(LocalFile);

            // 打开固件文件
            using BinaryReader br = new BinaryReader(File.Open(LocalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

            info.Crc = 0;
            info.PcbCode = 0;
            bool result = false;
            info.HexList.Clear();

            int rindex = 0;

            // 循环读取文件的每一个BUF
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                THexRec hexRec = new THexRec();
                hexRec.Index = rindex;
                rindex++;
                // ReadBytes returns fewer than 512 bytes only at the end of the stream, so only
                // the final block can be short; Index advances even for blocks that are skipped.
                hexRec.buf = br.ReadBytes(512);

                if (hexRec.buf.Length < 25) continue; // 不足 25 字节的信息块无效，按文件错误报告
                if (hexRec.buf.Length < 256) // 长度不足 256 的 BUF 为固件文件信息
                {
                    // The value is read little-endian: bytes 0x34, 0x12 give 0x1234. PcbCode must
                    // be set before GetSerialLine runs, because the key is built from it.
                    info.PcbCode = Convert.ToUInt16((hexRec.buf[1] * 256 + hexRec.buf[0]) & 0xffff);
                    info.Crc = Convert.ToUInt16((hexRec.buf[3] * 256 + hexRec.buf[2]) & 0xffff);
                    // These are fixed-width fields, 15 bytes at offset 4 for the IP text and 6
                    // bytes at offset 19 for the serial, decoded with the system default encoding
                    // and not trimmed.
                    info.DefaultIP = Encoding.Default.GetString(hexRec.buf, 4, 15);
                    info.FileSerialNumber = Encoding.Default.GetString(hexRec.buf, 19, 6);
                    // 41 bytes is the 25-byte header plus one 16-byte AES block.
                    if (hexRec.buf.Length >= 41)
                    {
                        byte[] serialBlock = new byte[16];
                        Array.Copy(hexRec.buf, 25, serialBlock, 0, 16);
                        GetSerialLine(serialBlock, ref info); // 解析加密数据获取文件序列号
                    }
                    result = true;
                }
                else info.HexList.Add(hexRec);
            }

            // Every HexList block counts as 512 bytes, so 4 blocks give 2048 even if the last one
            // read only 300 bytes.
            info.FileSize = (uint)(info.HexList.Count * 512);
            // Without a header block the ECC error text is appended, and without any data block
            // the file error text is appended; both can apply.
            if (!result) info.ErrMessage += LanguageHelper.SysLang.ECCError;
            if (!(info.HexList.Count > 0)) info.ErrMessage += LanguageHelper.SysLang.FileError;
            if (result)
            {
                // X2 pads to at least two hex digits: 0x0A gives 0A and 0x1234 gives 1234.
                if (!string.IsNullOrEmpty(info.PcbCode.ToString("X2")))
                    info.ErrMessage += string.Format(",FilePCB={0}", info.PcbCode.ToString("X2"));
                if (!string.IsNullOrEmpty(info.DefaultIP))
                    info.ErrMessage += ",IP:" + info.DefaultIP;
                if (!string.IsNullOrEmpty(info.FileSerialNumber))
                    info.ErrMessage += ",Serial:" + info.FileSerialNumber;
            }

            // Success needs both a header block and at least one data block.
            info.FileIsOK = result && info.HexList.Count > 0;
            return info.FileIsOK;
        }

        /// <summary>
        /// AES 解密
        /// </summary>
        private static byte[] Decrypt(byte[] value, byte[] keyArray, int len)
        {
            // Uses AES-128 in ECB mode with zero padding, so the key must be 16 bytes; a length
            // that is not a multiple of 16 throws, and GetSerialLine catches that.
            var service = Aes.Create();
            service.KeySize = 128;
            service.Key = keyArray;
            service.Mode = CipherMode.ECB;
            service.Padding = PaddingMode.Zeros;
            var transform = service.CreateDecryptor();
            var resultArray = transform.TransformFinalBlock(value, 0, len);
            return resultArray;
        }

        /// <summary>
        /// 从固件文件的加密数据块中解析文件序列号
        /// </summary>
        private static void GetSerialLine(byte[] datas, ref FirmwareFileInfo info)
        {
            if (datas.Length < 16) return;

            // The key is a fixed 16-byte ASCII string with bytes 1 and 3 overwritten by the low
            // and high bytes of PcbCode, so files with different PCB codes decrypt with different
            // keys.
            byte[] keys = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
            keys[3] = (byte)(info.PcbCode >> 8);
            keys[1] = (byte)(info.PcbCode);

            try
            {
                // 对加密数据块进行 AES 解码
                datas = Decrypt(datas, keys, datas.Length);
                // Decrypted bytes 4 to 9 hold the candidate serial.
                byte[] devId = new byte[6];
                Array.Copy(datas, 4, devId, 0, 6);
                bool invalid = false;
                for (int i = 0; i < 6; i++)
                {
                    // Each byte must lie between '0' (0x30) and 'z' (0x7A); if any byte falls
                    // outside that range, FileSerialNumber keeps the plain header value from
                    // offset 19.
                    if (devId[i] < 0x30) invalid = true;
                    if (devId[i] > 0x7A) invalid = true;
                }
                if (!invalid) info.FileSerialNumber = Encoding.ASCII.GetString(devId);
            }
            catch (Exception)
            {
                // A decryption error is ignored and leaves the header serial in place.
                return;
            }
        }
    }
}
