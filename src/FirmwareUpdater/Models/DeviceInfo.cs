/*
 * Data holders passed between the parser, the upgrade engines and the UI. DeviceInfo describes one
 * target and owns a FirmwareFileInfo that FirmwareParser.ParseFile fills in place; that member is
 * a field because LoadFiles passes it by ref, which C# does not allow for properties.
 * UpgradeResult, DeviceUpgradeState and UpgradeSummary carry per-step, per-device and per-run
 * outcomes, and the facade reads each engine's DeviceUpgradeState to build its summaries.
 * UpgradeSummary derives its flags from the counts alone: Total 3, Success 2, Failed 1 gives
 * AllSuccess false, HasFailed true and SuccessRate about 66.7, while Total 0 gives SuccessRate 0
 * instead of dividing by zero.
 */
using FirmwareUpdater.Communication;
using FirmwareUpdater.Utilities;
using System.Collections.Generic;

namespace FirmwareUpdater.Models
{
    /// <summary>
    /// 设备连接与基础信息
    /// </summary>
    public class DeviceInfo
    {
        public int Result { get; set; } = 0;
        public string IPAddress { get; set; }
        public int Line { get; set; } = 0;
        public bool HasFileSerial { get; set; } = false;
        /// <summary>
        /// Port starts at 80, and IPAddress stays null until it is set.
        /// </summary>
        public int Port { get; set; } = 80;

        /// <summary>设备索引</summary>
        public int Index { get; set; }

        /// <summary>固件文件信息</summary>
        public FirmwareFileInfo Firmware = new FirmwareFileInfo();
    }

    /// <summary>
    /// 固件文件解析信息（从固件文件头读取）
    /// </summary>
    public class FirmwareFileInfo
    {
        /// <summary>固件文件中的序列号（6位）</summary>
        public string FileSerialNumber { get; set; }

        /// <summary>固件文件中的 PCB 型号码</summary>
        public ushort DevicePCBCode { get; set; }

        /// <summary>设备实际序列号</summary>
        public string DeviceSerialNumber { get; set; }

        /// <summary>固件文件是否有效</summary>
        public bool FileIsOK { get; set; }

        /// <summary>固件文件错误信息</summary>
        public string ErrMessage { get; set; }

        /// <summary>固件文件中记录的默认 IP 地址</summary>
        public string DefaultIP { get; set; }

        /// <summary>PCB Code（固件参数区第0-1字节）</summary>
        public ushort PcbCode { get; set; }

        /// <summary>CRC 校验值（固件参数区第2-3字节）</summary>
        public ushort Crc { get; set; }

        /// <summary>固件文件大小（字节）</summary>
        public uint FileSize { get; set; }

        /// <summary>固件文件 Hex 数据块列表</summary>
        public List<THexRec> HexList { get; set; } = new List<THexRec>();
    }

    /// <summary>
    /// 设备版本信息（从设备查询获取）
    /// </summary>
    public class DeviceVersionInfo
    {
        /// <summary>设备序列号</summary>
        public string DeviceSerialNumber { get; set; }

        /// <summary>固件编译时间</summary>
        public string BuildTime { get; set; }

        /// <summary>固件版本号</summary>
        public string FirmwareVersion { get; set; }

        /// <summary>硬件版本号</summary>
        public string HardwareVersion { get; set; }

        /// <summary>PCB 型号码</summary>
        public string PcbCode { get; set; }

        /// <summary>设备默认 IP 地址</summary>
        public string DefaultIP { get; set; }

        /// <summary>MAC 地址</summary>
        public string MacAddress { get; set; }

        /// <summary>功能码</summary>
        public string FunctionCode { get; set; }

        /// <summary>设备本地时间</summary>
        public string Time { get; set; }

        /// <summary>设备 ID</summary>
        public string Id { get; set; }

        /// <summary>设备型号类型</summary>
        public string Type { get; set; }
    }

    /// <summary>
    /// 升级步骤结果
    /// </summary>
    public class UpgradeResult
    {
        /// <summary>
        /// The facade's single-device path turns this flag on the final result into a one-device
        /// summary: true gives Success 1, false gives Failed 1.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>命令步骤名称</summary>
        public string CmdStep { get; set; }

        /// <summary>详细结果描述</summary>
        public string Detail { get; set; }
        /// <summary>
        /// Index is a public field while its neighbours are properties; the facade neither reads
        /// nor sets Index, Step, ProgressPercent or Duration, and forwards each result unchanged to
        /// its own events.
        /// </summary>
        public int Index;
        /// <summary>
        /// The facade counts a device as cancelled from its state's CurrentStep being Stopped, not
        /// from this property.
        /// </summary>
        public UpgradeStep Step { get; set; }
        public int ProgressPercent { get; set; }
        public System.TimeSpan Duration { get; set; }
    }

    /// <summary>
    /// 设备升级状态（用于状态跟踪）
    /// </summary>
    public class DeviceUpgradeState
    {
        /// <summary>设备信息</summary>
        public DeviceInfo Device { get; set; }

        /// <summary>当前步骤</summary>
        public UpgradeStep CurrentStep { get; set; }

        /// <summary>当前版本信息（GET_VERSION 响应解析结果）</summary>
        public DeviceVersionInfo CurrentVersion { get; set; }

        /// <summary>是否正在运行</summary>
        public bool IsRunning { get; set; }

        /// <summary>是否已完成</summary>
        public bool IsCompleted { get; set; }

        /// <summary>是否成功</summary>
        public bool IsSuccess { get; set; }

        /// <summary>当前状态描述</summary>
        public string LastMessage { get; set; }

        /// <summary>当前进度百分比</summary>
        public int Progress { get; set; }

        /// <summary>开始时间</summary>
        public System.DateTime StartTime { get; set; }

        /// <summary>结束时间</summary>
        public System.DateTime? EndTime { get; set; }
    }

    /// <summary>
    /// 升级汇总信息
    /// </summary>
    public class UpgradeSummary
    {
        /// <summary>总设备数</summary>
        public int Total { get; set; }

        /// <summary>成功设备数</summary>
        public int Success { get; set; }

        /// <summary>失败设备数</summary>
        public int Failed { get; set; }

        /// <summary>已取消设备数</summary>
        public int Cancelled { get; set; }

        /// <summary>进行中设备数</summary>
        public int InProgress { get; set; }

        /// <summary>总耗时</summary>
        public System.TimeSpan TotalDuration { get; set; }

        /// <summary>开始时间</summary>
        public System.DateTime StartTime { get; set; }

        /// <summary>结束时间</summary>
        public System.DateTime? EndTime { get; set; }

        /// <summary>全部成功</summary>
        public bool AllSuccess => Total > 0 && Success == Total && Failed == 0 && Cancelled == 0;

        /// <summary>失败过</summary>
        public bool HasFailed => Failed > 0;

        /// <summary>成功率</summary>
        public double SuccessRate => Total > 0 ? (double)Success / Total * 100 : 0;

        /// <summary>各设备详情</summary>
        public List<DeviceUpgradeState> DeviceDetails { get; set; } = new List<DeviceUpgradeState>();
    }
}
