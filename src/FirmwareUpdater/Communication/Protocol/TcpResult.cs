/*
 * Carries the outcome of one TCP request: a success flag, the received bytes with their count, or
 * an error text.
 */
namespace FirmwareUpdater.Communication.Protocol
{
    /// <summary>
    /// TCP 请求结果
    /// </summary>
    public class TcpResult
    {
        public bool IsSuccess { get; set; }
        public byte[] Data { get; set; }
        public int Length { get; set; }
        public string ErrorMessage { get; set; }

        public static TcpResult Fail(string error, byte[] data = null)
        {
            // Length is taken from data, so a failure without data has Length 0.
            return new TcpResult { IsSuccess = false, ErrorMessage = error, Data = data, Length = data?.Length ?? 0 };
        }
    }
}
