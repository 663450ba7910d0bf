/*
 * Provides the English texts as one shared Lang instance with ID 1.
 */
namespace STMTCPClient.Language
{
    /// <summary>
    /// English texts (ID 1).
    /// </summary>
    public static class LangEN
    {
        /// <summary>
        /// This is a public static field shared by all users, so changing one of its fields changes
        /// it everywhere. Any field left out of the initializer keeps its Chinese default.
        /// Placeholders must stay in the same order as in Lang, since callers pass the arguments by
        /// position: Err_Pcb needs {0:X4} and {1:X4}, and Msg_Summary needs {0} to {3}.
        /// </summary>
        public static Lang enLng = new Lang
        {
            ID = 1,
            Nofile = "firmware file not found",
            ECCError = ",firmware info block missing",
            FileError = ",firmware has no data",
            Err_File_NotText = "The device list must be a .txt file",
            Err_File_NoList = "The device list holds no valid device",
            Err_GetVer0 = "Version reply lacks Cpu_Id or Version",
            Err_GetVer1 = "Getting the version was cancelled",
            Err_GetVer2 = "Error getting the version",
            Err_Http = "HTTP request error",
            Err_Http1 = "HTTP request failed",
            Err_Http_Null = "No HTTP response",
            Err_Http_Null1 = "Empty HTTP response",
            Err_TCP = "TCP connection error",
            Cnn_No_Connect = "TCP not connected",
            Cnn_NoData_Send = "No data to send",
            Cnn_exist_Connect = "The previous request has not finished",
            Cnn_IsClose = "Connection closed",
            Err_Cancel = "Cancelled",
            Err_Outtime = "Reply timed out",
            Err_Send = "Send failed",
            Err_Frame = "Malformed reply frame",
            Err_CheckSum = "Reply frame checksum error",
            SerialStatus0 = "Neither device nor firmware has a serial",
            SerialStatus1 = "Serial written to the device for the first time",
            SerialStatus2 = "Serial matches",
            SerialStatus3 = "Serial does not match",
            Err_Pcb = "PCB mismatch: device {0:X4}, firmware {1:X4}",
            BtnStart = "Start",
            Msg_Success = "OK",
            Msg_Fail = "FAILED",
            Msg_Summary = "{0} device(s): {1} succeeded, {2} failed, {3} cancelled",
            Usage = "Usage:\n  TFTPClientApp.exe version <devices.txt | IP>\n  TFTPClientApp.exe upgrade <devices.txt> <firmware folder>\n  TFTPClientApp.exe upgrade <IP> <firmware file>",
        };
    }
}
