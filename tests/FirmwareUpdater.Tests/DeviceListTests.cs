/*
 * Checks how TTextHelper reads a device list text file into DeviceInfo objects and writes results
 * back to each device's own line. OpenTxtFile keeps lines holding a valid address with an optional
 * serial. It refuses non-.txt files and lists with no usable line. SaveSerialTxtFile and
 * SaveBackTxtFile edit only the line a device came from and leave blank and invalid lines as they
 * were.
 */
using System.IO;
using STMTCPClient.Language;
using TFTPClientApp;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class DeviceListTests
    {
        /// <summary>
        /// Each list gets its own random temp folder, so the chosen name, whose extension
        /// OpenTxtFile checks, never meets an older file.
        /// </summary>
        private static string WriteList(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "fwu-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void OpenTxtFile_KeepsValidLinesWithSerialsAndLineNumbers()
        {
            var helper = new TTextHelper();
            string file = WriteList("devices.txt", "127.0.0.2 810142\n\nOK 127.0.0.3\n127.0.0.4\t12345\n10.0.0.01 810143\n127.0.0.5 810144\n");

            Assert.True(helper.OpenTxtFile(file, out string err), err);

            Assert.Equal(new[] { "127.0.0.2", "127.0.0.4", "127.0.0.5" }, helper.Lists.ConvertAll(d => d.IPAddress));
            // 1, 3 and 5 are the kept lines' positions in the file when the blank line is not
            // counted.
            Assert.Equal(new[] { 1, 3, 5 }, helper.Lists.ConvertAll(d => d.Line));
            Assert.Equal(new[] { 0, 1, 2 }, helper.Lists.ConvertAll(d => d.Index));
            Assert.Equal(new[] { "810142", "", "810144" }, helper.Lists.ConvertAll(d => d.Firmware.FileSerialNumber));
            Assert.Equal(new[] { true, false, true }, helper.Lists.ConvertAll(d => d.HasFileSerial));
        }

        [Fact]
        public void OpenTxtFile_RefusesOtherFilesAndListsWithoutDevices()
        {
            var helper = new TTextHelper();

            Assert.False(helper.OpenTxtFile(WriteList("devices.csv", "127.0.0.2\n"), out string err));
            Assert.Equal(LanguageHelper.SysLang.Err_File_NotText, err);

            // A .txt file whose lines are all done or invalid still fails, with its own message.
            Assert.False(helper.OpenTxtFile(WriteList("devices.txt", "OK 127.0.0.2\nnot a device\n"), out err));
            Assert.Equal(LanguageHelper.SysLang.Err_File_NoList, err);
        }

        [Fact]
        public void SaveMethods_RewriteTheDevicesOwnLine()
        {
            var helper = new TTextHelper();
            string file = WriteList("devices.txt", "127.0.0.2\n\nbad\n127.0.0.3 810143\n");
            Assert.True(helper.OpenTxtFile(file, out _));
            var devices = helper.Lists.ToArray();

            devices[0].Firmware.DeviceSerialNumber = "810142";
            helper.SaveSerialTxtFile(devices[0]);
            devices[1].Firmware.DeviceSerialNumber = "999999";
            // This device already has 810143 from the list, so the save leaves the line's serial
            // unchanged.
            helper.SaveSerialTxtFile(devices[1]); // the list already gave it a serial
            devices[1].Result = 1;
            // Result 1 makes the line start with OK.
            helper.SaveBackTxtFile(devices[1]);

            // The first device, which had no serial, gains the one set above; the blank and bad
            // lines stay in place.
            Assert.Equal(new[] { "127.0.0.2 810142", "", "bad", "OK 127.0.0.3 810143" }, File.ReadAllLines(file));
        }
    }
}
