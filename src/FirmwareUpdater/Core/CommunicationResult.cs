/*
 * Generic result of one device request: a success flag, typed data and a message text.
 */
namespace FirmwareUpdater.Core
{
    /// <summary>
    /// 设备通信结果
    /// </summary>
    public class CommunicationResult<T>
    {
        public bool IsSuccess { get; set; }
        public T Data { get; set; }

        /// <summary>失败原因；GetVersion 成功时为版本显示文本</summary>
        public string ErrMessage { get; set; }
    }
}
