namespace FirmwareUpdater.Core
{
    /// <summary>
    /// 升级选项
    /// </summary>
    public class UpgradeOptions
    {
        /// <summary>CheckPcb 时要求设备序列号与固件一致</summary>
        public bool RequireSameSerial { get; set; } = false;

        /// <summary>引导程序 TCP 端口</summary>
        public int TcpPort { get; set; } = 5000;
    }
}
