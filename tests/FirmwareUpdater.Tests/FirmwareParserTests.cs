/*
 * Writes firmware images with FirmwareImage.Write and checks that FirmwareParser.ParseFile reads
 * back their PCB code, CRC, serial, size and data blocks. Also checks that parsing fails with a
 * message for a missing file or one that has no info block.
 */
using System.IO;
using System.Linq;
using System.Text;
using DeviceStandIn;
using FirmwareUpdater.Models;
using FirmwareUpdater.Utilities;
using STMTCPClient.Language;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class FirmwareParserTests
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fwu-fw-" + Path.GetRandomFileName())).FullName;

        [Fact]
        public void ParseFile_ReadsTheInfoBlockAndTheDataBlocks()
        {
            string file = Path.Combine(_dir, "810142.bin");
            byte[] data = FirmwareImage.Write(file, "810142", 0x1A2B, 3);
            // Blank the plain serial field: the serial must come from the coded block.
            byte[] bytes = File.ReadAllBytes(file);
            // The offset is counted from the end of the data bytes, since the info block follows
            // them.
            Encoding.ASCII.GetBytes("------").CopyTo(bytes, data.Length + 19);
            File.WriteAllBytes(file, bytes);

            var info = new FirmwareFileInfo();
            Assert.True(FirmwareParser.ParseFile(file, ref info), info.ErrMessage);

            Assert.Equal(0x1A2B, info.PcbCode);
            // The CRC covers the data bytes alone.
            Assert.Equal(FirmwareImage.Crc16(data), info.Crc);
            Assert.Equal("810142", info.FileSerialNumber);
            // Three blocks were written, and the size read back for them is 1536.
            Assert.Equal(1536u, info.FileSize);
            Assert.Equal(new[] { 0, 1, 2 }, info.HexList.Select(b => b.Index));
            // Joined in index order, the blocks' buffers give back exactly the written data.
            Assert.Equal(data, info.HexList.SelectMany(b => b.buf));
        }

        [Fact]
        public void ParseFile_RefusesAMissingFileAndAFileWithoutInfoBlock()
        {
            var info = new FirmwareFileInfo();
            string missing = Path.Combine(_dir, "none.bin");
            Assert.False(FirmwareParser.ParseFile(missing, ref info));
            // The message is the path, a comma, then the missing-file text.
            Assert.Equal(missing + "," + LanguageHelper.SysLang.Nofile, info.ErrMessage);

            string noInfo = Path.Combine(_dir, "noinfo.bin");
            // 1024 zero bytes carry no info block, so parsing fails with a message containing
            // ECCError.
            File.WriteAllBytes(noInfo, new byte[1024]);
            Assert.False(FirmwareParser.ParseFile(noInfo, ref info));
            Assert.Contains(LanguageHelper.SysLang.ECCError, info.ErrMessage);
        }
    }
}
