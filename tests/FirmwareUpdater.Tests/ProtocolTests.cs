/*
 * Checks ProtocolBuilder.ValidateResponse against one well-formed reply frame and against copies
 * broken at a single byte. It expects acceptance with a null error, or refusal with the frame or
 * checksum message from LanguageHelper.SysLang.
 */
using FirmwareUpdater.Communication.Protocol;
using STMTCPClient.Language;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class ProtocolTests
    {
        // TestConnection reply: ACK, status SAME; checksum 0x01 + 0x02 + 0x00 + 0x06 + 0x02 = 0x0B
        private static byte[] Reply() => new byte[] { 0x55, 0xAA, 0x01, 0x02, 0x00, 0x06, 0x02, 0x0B };

        [Fact]
        public void ValidateResponse_AcceptsAWellFormedReply()
        {
            byte[] reply = Reply();
            Assert.True(ProtocolBuilder.ValidateResponse(reply, reply.Length, out string error));
            Assert.Null(error);
        }

        [Theory]
        [InlineData(-1, 0, 0)]   // shorter than 7 bytes
        [InlineData(1, 0xAB, 0)] // wrong header
        [InlineData(3, 0x03, 0)] // N does not fit the length
        [InlineData(7, 0x0C, 1)] // checksum
        public void ValidateResponse_RefusesBrokenReplies(int index, int value, int reason)
        {
            // An index of -1 selects a six-byte frame instead of an altered reply, so the step
            // below overwrites nothing.
            byte[] reply = index < 0 ? new byte[] { 0x55, 0xAA, 0x06, 0x00, 0x00, 0x06 } : Reply();
            if (index >= 0) reply[index] = (byte)value;

            Assert.False(ProtocolBuilder.ValidateResponse(reply, reply.Length, out string error));
            // Reason 0 expects the frame error. Only the checksum case, where byte 7 changes from
            // 0x0B to 0x0C, expects the checksum error.
            Assert.Equal(reason == 0 ? LanguageHelper.SysLang.Err_Frame : LanguageHelper.SysLang.Err_CheckSum, error);
        }
    }
}
