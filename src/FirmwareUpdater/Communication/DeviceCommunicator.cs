/*
 * Drives a device's update session over two channels: HTTP GET commands sent to the device's
 * HttpApi.xml endpoint for the version query, entering update mode and reset, and one TCP
 * connection for the binary bootloader commands. Most request methods report their outcome through
 * a CommunicationResult, folding transport errors, reply checks and caught exceptions into
 * IsSuccess and ErrMessage. The TCP commands all go through the one shared TcpClientWrapper, so
 * ConnectTcpAsync must succeed first, and only one command may be in flight at a time. Reply
 * checks read fixed offsets: byte 3 is the low byte of the length field, byte 5 is the ACK byte,
 * and bytes 6 and up are the payload.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FirmwareUpdater.Models;
using FirmwareUpdater.Extensions;
using FirmwareUpdater.Core;

namespace FirmwareUpdater.Communication
{
    // ==================== 设备通信协调器 ====================
    /// <summary>
    /// 设备通信主类 - 负责与设备进行 HTTP 和 TCP 通信
    /// 职责：
    /// 1. HTTP API 调用（获取版本、通知进入更新模式、重启）
    /// 2. TCP Socket 通信（固件擦除、写入、校验等底层命令）
    /// 特点：异步非阻塞，支持取消令牌
    /// </summary>
    public class DeviceCommunicator : IDisposable
    {
        // TCP 客户端（处理底层 Socket 通信）
        private readonly TcpClientWrapper _tcpClient;

        // HTTP 客户端（处理 RESTful API 调用）
        private readonly HttpClientWrapper _httpClient;

        // 释放标志（防止重复释放资源）
        private bool _disposed;

        // 状态常量定义
        public const byte S_Status_BLANK = 0;  // 空白（未配置）
        public const byte S_Status_FIRST = 1;  // 首次配置
        public const byte S_Status_SAME = 2;   // 序列号匹配
        /// <summary>
        /// This is the only status that makes TestConnectionAsync report failure; the other three
        /// are accepted and only change the message text.
        /// </summary>
        public const byte S_Status_NOTSAME = 3; // 序列号不匹配

        /// <summary>
        /// 构造函数 - 初始化 TCP 和 HTTP 客户端
        /// </summary>
        public DeviceCommunicator()
        {
            // Both clients live as long as this object and are released only by Dispose; the TCP
            // wrapper holds at most one connection, which each successful ConnectTcpAsync
            // replaces.
            _tcpClient = new TcpClientWrapper();
            _httpClient = new HttpClientWrapper();
        }

        /// <summary>
        /// 异步获取设备版本信息（HTTP GetVersion命令）
        /// 解析字段: "Cpu_Id":22187, "Version":"V3.21-H0.0-2025/07/30-11:17:09"
        /// </summary>
        public async Task<CommunicationResult<DeviceVersionInfo>> GetVersionAsync(
            string ip, int port, CancellationToken token)
        {
            try
            {
                // Commands reach the device as the Cmd query parameter over plain HTTP; GetAsync
                // adds Basic authentication and gives up after about one second.
                string url = $"http://{ip}:{port}/HttpApi.xml?Cmd=GetVersion";

                // Asking for a Dictionary makes GetAsync take its loose parse path, so any JSON
                // object is accepted and field checks are left to the parser below.
                var result = await _httpClient.GetAsync<Dictionary<string, object>>(url, token);

                if (!result.IsSuccess)
                {
                    return new CommunicationResult<DeviceVersionInfo>
                    {
                        IsSuccess = false,
                        ErrMessage = result.ErrorMessage
                    };
                }

                // A null from the parser is reported with its own message, separate from the
                // transport failure above.
                var versionInfo = VersionInfoParser.ParseFromDictionary(result.Data);

                if (versionInfo == null)
                {
                    return new CommunicationResult<DeviceVersionInfo>
                    {
                        IsSuccess = false,
                        ErrMessage = STMTCPClient.Language.LanguageHelper.SysLang.Err_GetVer0 ?? ""
                    };
                }

                // On success ErrMessage carries the display text of the version rather than an
                // error.
                return new CommunicationResult<DeviceVersionInfo>
                {
                    IsSuccess = true,
                    Data = versionInfo,
                    ErrMessage = VersionInfoParser.GetDisplayString(versionInfo)
                };
            }
            catch (OperationCanceledException)
            {
                return new CommunicationResult<DeviceVersionInfo>
                {
                    IsSuccess = false,
                    ErrMessage = STMTCPClient.Language.LanguageHelper.SysLang.Err_GetVer1 ?? ""
                };
            }
            catch (Exception ex)
            {
                return new CommunicationResult<DeviceVersionInfo>
                {
                    IsSuccess = false,
                    ErrMessage = STMTCPClient.Language.LanguageHelper.SysLang.Err_GetVer2 + ":" + ex.Message
                };
            }
        }

        /// <summary>
        /// 批量获取多个设备的版本信息（带延迟避免网络阻塞）
        /// </summary>
        public async Task<List<CommunicationResult<DeviceVersionInfo>>> GetBatchVersionsAsync(
            IEnumerable<DeviceInfo> devices,
            CancellationToken token)
        {
            var results = new List<CommunicationResult<DeviceVersionInfo>>();

            // Devices are queried one after another, not in parallel. A cancellation seen at the
            // top of the loop returns the results gathered so far, while one that lands during the
            // pause below ends the method with OperationCanceledException from Task.Delay.
            foreach (var device in devices)
            {
                if (token.IsCancellationRequested)
                    break;

                // GetVersionAsync turns its own exceptions into results, so an unreachable device
                // adds a failed entry and the loop goes on; the results keep the order of devices.
                var result = await GetVersionAsync(device.IPAddress, device.Port, token);
                results.Add(result);

                // 设备间延迟 100ms（避免同时请求造成网络拥塞）
                await Task.Delay(100, token);
            }

            return results;
        }

        /// <summary>
        /// 发送 HTTP UpdateFirmware 命令（解析响应错误码进行判断）
        /// </summary>
        public async Task<CommunicationResult<bool>> EnterUpdateModeAsync(
            string ip, int port, string serial, CancellationToken token)
        {
            try
            {
                // 使用 HTTP UpdateFirmware 命令
                string url = $"http://{ip}:{port}/HttpApi.xml?Cmd=UpdateFirmware";
                // An empty or null serial sends the command without the Serial parameter.
                if (!string.IsNullOrEmpty(serial))
                    url += "&Serial=" + serial;

                var result = await _httpClient.GetAsync<Dictionary<string, object>>(url, token);
                // 根据实际响应判断：{"err_code":0,"errMessage":"Upgrade S/N<81014243028179>!"}
                string errCode = result.Data?.GetValueOrDefault("err_code")?.ToString();
                // Success needs both a transport success and an err_code that prints as 0.
                // JavaScriptSerializer reads the number as an int, whose ToString gives "0". A
                // missing err_code or a failed request leaves errCode null, so the result is false
                // and ErrMessage stays unset.
                return new CommunicationResult<bool>
                {
                    IsSuccess = result.IsSuccess && errCode == "0",
                    Data = result.IsSuccess && errCode == "0"
                };
            }
            catch (Exception ex)
            {
                return new CommunicationResult<bool>
                {
                    IsSuccess = false,
                    ErrMessage = $"{STMTCPClient.Language.LanguageHelper.SysLang.Err_Http}: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 异步发送 HTTP ResetSystem 命令（重启设备）
        /// </summary>
        public async Task<CommunicationResult<bool>> ResetDeviceAsync(
            string ip, int port, CancellationToken token)
        {
            try
            {
                var url = $"http://{ip}:{port}/HttpApi.xml?Cmd=ResetSystem";

                var result = await _httpClient.GetAsync<Dictionary<string, object>>(url, token);
                // Same acceptance rule as EnterUpdateModeAsync: only an err_code of 0 in a
                // successful reply counts, so a reset that gets no parsed reply is reported as a
                // failure.
                string errCode = result.Data?.GetValueOrDefault("err_code")?.ToString();
                return new CommunicationResult<bool>
                {
                    IsSuccess = result.IsSuccess && errCode == "0",
                    Data = result.IsSuccess && errCode == "0"
                };
            }
            catch (Exception ex)
            {
                return new CommunicationResult<bool>
                {
                    IsSuccess = false,
                    ErrMessage = $"{STMTCPClient.Language.LanguageHelper.SysLang.Err_Http}: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 异步建立 TCP 连接
        /// </summary>
        public async Task<CommunicationResult<bool>> ConnectTcpAsync(
            string ip, int port, CancellationToken token)
        {
            try
            {
                // ConnectAsync retries within its own five-second budget by default and returns
                // false for unreachable hosts; after disposal it throws ObjectDisposedException,
                // which the catch below reports.
                var result = await _tcpClient.ConnectAsync(ip, port, token);
                // Every false return from ConnectAsync sets LastConnectError, and a success clears
                // it, so ErrMessage is null only on success.
                return new CommunicationResult<bool>
                {
                    IsSuccess = result,
                    Data = result,
                    ErrMessage = _tcpClient.LastConnectError
                };
            }
            catch (Exception ex)
            {
                return new CommunicationResult<bool>
                {
                    IsSuccess = false,
                    ErrMessage = $"{STMTCPClient.Language.LanguageHelper.SysLang.Err_TCP}: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 发送 TestConnection 命令（检查设备连接状态和序列号匹配情况）
        /// 状态码 0-3 通过响应第7字节获取，表明设备序列号的匹配程度
        /// 状态码 3 (S_Status_NOTSAME) 为失败，其他为成功
        /// 使用 500ms 超时（设备应快速响应）
        /// </summary>
        public async Task<CommunicationResult<byte>> TestConnectionAsync(
            UpgradeOptions options, string serial, CancellationToken token)
        {
            var request = Protocol.ProtocolBuilder.BuildTestRequest(serial);
            // The wrapper returns replies that fail its protocol check as failures. Its
            // ErrorMessage is kept as the message unless an ACK arrives.
            var result = await _tcpClient.SendAndReceiveAsync(request, 500, token);

            bool pass = true;
            string statusMsg = result.ErrorMessage;
            byte status = S_Status_BLANK;
            byte res = 0;

            // Offset 5 must hold ACK, and a length field of at least 2 means a status byte follows
            // at offset 6. A shorter ACK reply leaves status as S_Status_BLANK. Example: byte 3 =
            // 0x02, byte 5 = ACK, byte 6 = 0x03 gives status 3, pass turns false, and the call
            // fails with the mismatch message.
            if (result.IsSuccess && result.Data != null && result.Data.Length >= 7)
            {
                res = result.Data[5];
                if (res == Protocol.ProtocolBuilder.ACK)
                {
                    if (result.Data[3] >= 0x02)
                        status = result.Data[6];
                    statusMsg = GetStatusMessage(status, ref pass);
                }
            }

            // A reply without ACK keeps IsSuccess false even though pass is still true. Data is
            // the status byte either way, and S_Status_BLANK when none was read.
            return new CommunicationResult<byte>
            {
                IsSuccess = (res == Protocol.ProtocolBuilder.ACK) && pass,
                Data = status,
                ErrMessage = statusMsg
            };
        }

        /// <summary>
        /// 发送 CheckPcb 命令（验证设备 PCB 板型是否匹配固件）
        /// 返回设备的硬件代码
        /// 使用 400ms 超时（短查询，应快速响应）
        /// </summary>
        public async Task<CommunicationResult<ushort>> CheckPcbAsync(
            UpgradeOptions options, string serial, ushort pcbCode, CancellationToken token)
        {
            // The request is built from the RequireSameSerial option, the expected PCB code and
            // the serial.
            var request = Protocol.ProtocolBuilder.BuildPcbCheckRequest(options.RequireSameSerial, pcbCode, serial);
            var result = await _tcpClient.SendAndReceiveAsync(request, 400, token);

            string statusMsg = result.ErrorMessage;
            bool res = false;
            ushort hardwareCode = 0;

            // Apart from transport success, only offset 5 decides success. The hardware code is
            // read little-endian from offsets 6 and 7 when the length field is at least 3, or
            // otherwise when the reply is longer than 8 bytes. Example: 0x34 and 0x12 give 0x34 +
            // 0x1200 = 0x1234 (4660).
            if (result.IsSuccess && result.Data != null && result.Data.Length >= 6)
            {
                res = result.Data[5] == Protocol.ProtocolBuilder.ACK;
                if (res && result.Data != null && result.Data[3] >= 0x03)
                {
                    hardwareCode = (ushort)(result.Data[6] + (result.Data[7] << 8));
                }
                else if (result.Data != null && result.Data.Length > 8)
                {
                    hardwareCode = (ushort)(result.Data[6] + (result.Data[7] << 8));
                }
            }

            return new CommunicationResult<ushort>
            {
                IsSuccess = res,
                Data = hardwareCode,
                ErrMessage = statusMsg
            };
        }

        /// <summary>
        /// 发送 EraseSectors 命令（擦除固件 Flash 扇区）
        /// 必须等设备确认后再开始写入
        /// 使用 7000ms 超时（给足够时间擦除）
        /// </summary>
        public async Task<CommunicationResult<bool>> EraseSectorsAsync(
            string serial, uint fileSize, CancellationToken token)
        {
            // The erase request is sized from fileSize alone, and the 7000 ms wait bounds the
            // whole erase.
            var request = Protocol.ProtocolBuilder.BuildEraseRequest(fileSize);
            var result = await _tcpClient.SendAndReceiveAsync(request, 7000, token);

            string statusMsg = result.ErrorMessage;
            // A transport success with a short reply, or any transport failure, ends as false
            // here. ErrMessage still carries the wrapper's message, which the wrapper leaves unset
            // for a well-formed reply that merely lacks ACK.
            if (result.IsSuccess && result.Data != null && result.Data.Length >= 6)
            {
                // 设备应回 ACK (0x06)；否则视为失败
                result.IsSuccess = result.Data != null && result.Data.Length >= 6 && result.Data[5] == Protocol.ProtocolBuilder.ACK;
            }
            else
            {
                result.IsSuccess = false;
            }

            return new CommunicationResult<bool>
            {
                IsSuccess = result.IsSuccess,
                Data = result.IsSuccess,
                ErrMessage = result.ErrorMessage
            };
        }

        /// <summary>
        /// 发送 WriteSector 命令（写入一个 Flash 扇区块）
        /// 发送后等待设备应答，使用 1000ms 超时
        /// </summary>
        public async Task<CommunicationResult<bool>> WriteSectorAsync(
            string serial, int index, byte[] data, CancellationToken token)
        {
            // Blocks go out one at a time, because the wrapper rejects a second request while one
            // is pending.
            var request = Protocol.ProtocolBuilder.BuildWriteRequest(index, data);
            var result = await _tcpClient.SendAndReceiveAsync(request, 1000, token);

            // 应答第 6 字节 = 0x06 才是成功
            result.IsSuccess &= result.Data != null && result.Data.Length >= 6 && result.Data[5] == Protocol.ProtocolBuilder.ACK;

            // The &= above keeps a transport failure false and adds the offset-5 ACK test for
            // replies that did arrive.
            return new CommunicationResult<bool>
            {
                IsSuccess = result.IsSuccess,
                Data = result.IsSuccess,
                ErrMessage = result.ErrorMessage
            };
        }

        /// <summary>
        /// 发送 VerifyCRC 命令（校验固件完整性）
        /// 设备返回 Flash 中固件的 CRC，与预期值对比
        /// 使用 1300ms 超时
        /// </summary>
        public async Task<CommunicationResult<ushort>> VerifyCrcAsync(
            string serial, ushort expectedCrc, CancellationToken token)
        {
            var request = Protocol.ProtocolBuilder.BuildCrcRequest(expectedCrc);
            var result = await _tcpClient.SendAndReceiveAsync(request, 1300, token);

            bool match = false;
            ushort flashCrc = 0;

            // Success means the CRC read back equals expectedCrc; offset 5 is not tested. The CRC
            // is little-endian at offsets 6 and 7, so 0xCD, 0xAB gives 0xABCD. A reply shorter
            // than 8 bytes leaves the CRC at 0 and the call false.
            if (result.IsSuccess && result.Data != null && result.Data.Length >= 8)
            {
                flashCrc = (ushort)(result.Data[6] + (result.Data[7] << 8));
                match = (flashCrc == expectedCrc);
            }

            return new CommunicationResult<ushort>
            {
                IsSuccess = match,
                Data = flashCrc,
                ErrMessage = result.ErrorMessage
            };
        }

        /// <summary>
        /// 发送 RunApplication 命令（跳转到固件主程序）
        /// 设备从引导程序跳转到刚升级的应用程序
        /// 使用 1500ms 超时
        /// </summary>
        public async Task<CommunicationResult<bool>> RunApplicationAsync(
            string serial, CancellationToken token)
        {
            var request = Protocol.ProtocolBuilder.BuildRunRequest();
            var result = await _tcpClient.SendAndReceiveAsync(request, 1500, token);

            // Success here is transport success alone: any reply that passes the wrapper's
            // protocol check counts, with no ACK test.
            return new CommunicationResult<bool>
            {
                IsSuccess = result.IsSuccess,
                Data = result.IsSuccess,
                ErrMessage = result.ErrorMessage
            };
        }

        /// <summary>
        /// 将数值状态码转换为人类可读的状态消息
        /// </summary>
        private string GetStatusMessage(byte status, ref bool pass)

        {
            // pass is only ever cleared, never set, so a caller's earlier false survives. An
            // unknown status value yields an empty message and leaves pass unchanged.
            switch (status)

            {
                case S_Status_BLANK:
                    return STMTCPClient.Language.LanguageHelper.SysLang.SerialStatus0;
                case S_Status_FIRST:
                    return STMTCPClient.Language.LanguageHelper.SysLang.SerialStatus1;
                case S_Status_SAME:
                    return STMTCPClient.Language.LanguageHelper.SysLang.SerialStatus2;
                case S_Status_NOTSAME:
                    pass = false;  // 序列号不符是致命错误
                    return STMTCPClient.Language.LanguageHelper.SysLang.SerialStatus3;
                default:
                    return "";
            }
        }

        /// <summary>
        /// 断开 TCP 连接
        /// </summary>
        public void Disconnect()
        {
            // Closes the socket and fails any pending TCP request. The HTTP side keeps no
            // connection, and ConnectTcpAsync can open a new one afterwards.
            _tcpClient.Disconnect();
        }

        /// <summary>
        /// 释放所有资源（实现 IDisposable 接口）
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing. After disposal the TCP wrapper refuses to connect, so
            // this object cannot be reused.
            if (_disposed) return;

            _disposed = true;
            _tcpClient?.Dispose();
            _httpClient?.Dispose();
        }
    }
}
