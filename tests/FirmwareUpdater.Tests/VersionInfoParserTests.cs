/*
 * Checks that VersionInfoParser.ParseFromDictionary turns a device's reply fields into a version
 * record, and that it returns null when a field it needs is absent.
 */
using System.Collections.Generic;
using FirmwareUpdater.Core;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class VersionInfoParserTests
    {
        [Fact]
        public void ParseFromDictionary_SplitsTheVersionAndReadsIdAndSerial()
        {
            // Cpu_Id is an int and comes back as the string 22187. Version is split on its first
            // two dashes, so the build time keeps its own dash.
            var info = VersionInfoParser.ParseFromDictionary(new Dictionary<string, object>
            {
                ["Cpu_Id"] = 22187,
                ["Version"] = "V3.21-H0.0-2025/07/30-11:17:09",
                ["Serial"] = "810142"
            });

            Assert.Equal("22187", info.Id);
            Assert.Equal("V3.21", info.FirmwareVersion);
            Assert.Equal("H0.0", info.HardwareVersion);
            Assert.Equal("2025/07/30-11:17:09", info.BuildTime);
            Assert.Equal("810142", info.DeviceSerialNumber);
            string line = VersionInfoParser.GetDisplayString(info);
            Assert.Contains("V3.21", line);
            Assert.Contains("810142", line);
        }

        [Fact]
        public void ParseFromDictionary_ReturnsNullWithoutANeededField()
        {
            // One dictionary lacks Cpu_Id and Serial, the other lacks Version, and both give null.
            Assert.Null(VersionInfoParser.ParseFromDictionary(new Dictionary<string, object> { ["Version"] = "V3.21-H0.0" }));
            Assert.Null(VersionInfoParser.ParseFromDictionary(new Dictionary<string, object> { ["Cpu_Id"] = 22187, ["Serial"] = "810142" }));
        }
    }
}
