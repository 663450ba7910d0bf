/*
 * Turns a GetVersion reply, already parsed into a dictionary, into a DeviceVersionInfo, and
 * formats one for one-line display.
 */
using System.Collections.Generic;
using FirmwareUpdater.Extensions;
using FirmwareUpdater.Models;

namespace FirmwareUpdater.Core
{
    /// <summary>
    /// GetVersion 应答解析
    /// 例：{"Cpu_Id":22187,"Version":"V3.21-H0.0-2025/07/30-11:17:09","Serial":"810142"}
    /// </summary>
    public static class VersionInfoParser
    {
        /// <summary>
        /// 缺少 Cpu_Id 或 Version 时返回 null。Version 在前两个 '-' 处拆为固件版本、硬件版本、编译时间。
        /// </summary>
        public static DeviceVersionInfo ParseFromDictionary(Dictionary<string, object> data)
        {
            string id = data.GetStringValue("Cpu_Id", null);
            string version = data.GetStringValue("Version", null);
            if (id == null || version == null)
                return null;

            // Splitting stops at three parts. "A-B-C-D" gives firmware "A", hardware "B" and build
            // time "C-D", so dashes inside the build time are kept. Without a dash, hardware and
            // build time are empty.
            string[] parts = version.Split(new[] { '-' }, 3);
            return new DeviceVersionInfo
            {
                Id = id,
                FirmwareVersion = parts[0],
                HardwareVersion = parts.Length > 1 ? parts[1] : "",
                BuildTime = parts.Length > 2 ? parts[2] : "",
                DeviceSerialNumber = data.GetStringValue("Serial")
            };
        }

        /// <summary>
        /// 单行显示文本
        /// </summary>
        public static string GetDisplayString(DeviceVersionInfo info)
        {
            // info must not be null. Empty fields leave two spaces in a row.
            return $"{info.FirmwareVersion} {info.HardwareVersion} {info.BuildTime} ID:{info.Id} S/N:{info.DeviceSerialNumber}";
        }
    }
}
