/*
 * Holds every user-facing text as a public field with a Chinese default. Another language is a
 * Lang instance with its fields overwritten, as LangEN does, and ID tells the instances apart.
 */
namespace STMTCPClient.Language
{
    /// <summary>
    /// 界面文本（默认中文，ID 0）。其他语言用同一类、不同 ID 与文本，见 LangEN。
    /// </summary>
    public class Lang
    {
        /// <summary>
        /// 0 marks the Chinese default set.
        /// </summary>
        public int ID = 0;

        #region 固件文件

        public string Nofile = "固件文件不存在";
        /// <summary>
        /// These two texts start with a comma because they are appended after other text.
        /// </summary>
        public string ECCError = ",固件信息块缺失";
        public string FileError = ",固件数据为空";

        #endregion

        #region 设备列表

        public string Err_File_NotText = "设备列表必须是 .txt 文件";
        public string Err_File_NoList = "设备列表中没有有效的设备";

        #endregion

        #region HTTP

        public string Err_GetVer0 = "版本信息缺少 Cpu_Id 或 Version";
        public string Err_GetVer1 = "获取版本已取消";
        public string Err_GetVer2 = "获取版本出错";
        public string Err_Http = "HTTP 请求出错";
        public string Err_Http1 = "HTTP 请求失败";
        public string Err_Http_Null = "HTTP 无响应";
        public string Err_Http_Null1 = "HTTP 响应内容为空";

        #endregion

        #region TCP

        public string Err_TCP = "TCP 连接出错";
        public string Cnn_No_Connect = "TCP 未连接";
        public string Cnn_NoData_Send = "没有要发送的数据";
        public string Cnn_exist_Connect = "上一个请求尚未完成";
        public string Cnn_IsClose = "连接已关闭";
        public string Err_Cancel = "操作已取消";
        public string Err_Outtime = "等待应答超时";
        public string Err_Send = "发送失败";
        public string Err_Frame = "应答帧格式错误";
        public string Err_CheckSum = "应答帧校验和错误";

        #endregion

        #region 序列号状态

        public string SerialStatus0 = "设备与固件均无序列号";
        public string SerialStatus1 = "设备首次写入序列号";
        public string SerialStatus2 = "序列号一致";
        public string SerialStatus3 = "序列号不一致";

        #endregion

        #region 升级与命令行

        /// <summary>
        /// {0} is the device's PCB code and {1} the firmware's, each shown as four hex digits;
        /// UpgradeEngine fills them with string.Format, so 0x12AB shows as "12AB".
        /// </summary>
        public string Err_Pcb = "PCB 不匹配：设备 {0:X4}，固件 {1:X4}";
        public string BtnStart = "开始";
        public string Msg_Success = "成功";
        public string Msg_Fail = "失败";
        /// <summary>
        /// The arguments are, in order: total, succeeded, failed and cancelled devices.
        /// </summary>
        public string Msg_Summary = "共 {0} 台：成功 {1}，失败 {2}，取消 {3}";
        /// <summary>
        /// Program prints this when the arguments match neither form.
        /// </summary>
        public string Usage = "用法：\n  TFTPClientApp.exe version <设备列表.txt | IP>\n  TFTPClientApp.exe upgrade <设备列表.txt> <固件文件夹>\n  TFTPClientApp.exe upgrade <IP> <固件文件>";

        #endregion
    }
}
