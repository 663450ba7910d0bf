/*
 * Keeps one TCP connection to a device and runs strict request and reply exchanges over it.
 * ConnectAsync retries within a total time budget, then starts a background receive loop that
 * reads the socket while the connection lives. SendAndReceiveAsync parks a TaskCompletionSource in
 * a single pending slot, then writes the request. It waits until the loop completes that slot with
 * a reply frame or a connection failure, or until its timeout passes. The pending slot, its
 * command byte and the partial-reply buffer are shared between the loop and callers and guarded by
 * lock(this). Disconnect and Dispose close the socket and fail whatever is still waiting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FirmwareUpdater.Communication.Protocol;

namespace FirmwareUpdater.Communication
{
    /// <summary>
    /// Only one request can be outstanding at a time. The bytes read are gathered into one whole
    /// frame, which is handed to the pending request if it answers that request's command.
    /// </summary>
    public class TcpClientWrapper : IDisposable
    {
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        /// <summary>
        /// The read target of the receive loop alone; bytes are copied into _received under the
        /// lock before the next read reuses it.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[4096];
        /// <summary>
        /// The single slot for the request awaiting a reply, null when idle. SendAndReceiveAsync
        /// sets and clears it, and the receive loop or Disconnect completes it, all under
        /// lock(this).
        /// </summary>
        private TaskCompletionSource<byte[]> _pendingResponse;
        private int _pendingCommand; // 等待中请求的命令字节
        private readonly MemoryStream _received = new MemoryStream(); // 尚未收全的应答字节
        private Task _receiveTask;
        /// <summary>
        /// 0 while alive and 1 once Dispose has run; Interlocked and Volatile access let any thread
        /// read it without the lock.
        /// </summary>
        private int _disposed; // 原子标志
        private volatile bool _isConnected;

        // ==================== 连接状态属性 ====================
        public bool IsConnected_
        {
            // Unlike IsConnected, this also requires a stream; the members below use IsConnected.
            get => _isConnected && _tcpClient != null && _tcpClient.Client != null && _stream != null && Volatile.Read(ref _disposed) == 0;
        }

        public bool IsConnected
        {
            get
            {
                if (Volatile.Read(ref _disposed) != 0) return false;
                if (!_isConnected) return false;
                // The client is copied to a local once, so a concurrent CleanupClient setting the
                // field to null cannot slip between the two checks.
                var client = _tcpClient;
                return client != null && client.Client != null;
            }
        }

        /// <summary>
        /// 最近一次连接失败原因（便于 UI 显示）
        /// </summary>
        public string LastConnectError { get; private set; }

        // ==================== 高可靠连接（带重试 + 总超时） ====================
        public async Task<bool> ConnectAsync(string ip, int port, CancellationToken token,
            int totalTimeoutMs = 5000, int perAttemptTimeoutMs = 1200, int retryIntervalMs = 300)
        {
            if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(TcpClientWrapper));

            IPAddress ipAddress;
            try
            {
                // IPAddress.Parse accepts only literal addresses, so a host name fails here
                // without a DNS lookup.
                ipAddress = IPAddress.Parse(ip);
            }
            catch (Exception ex)
            {
                LastConnectError = "IP 格式错误: " + ex.Message;
                return false;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            int attempt = 0;
            Exception lastEx = null;

            // With the defaults and every attempt timing out, attempts start at about 0, 1500,
            // 3000 and 4500 ms, the last capped at 500 ms by the remaining budget, so four
            // attempts fit before 5000 ms. A refused connection fails fast and leaves room for
            // more attempts.
            while (sw.ElapsedMilliseconds < totalTimeoutMs && !token.IsCancellationRequested)
            {
                attempt++;
                int remaining = totalTimeoutMs - (int)sw.ElapsedMilliseconds;
                int attemptTimeout = Math.Min(perAttemptTimeoutMs, remaining);
                if (attemptTimeout <= 0) break;

                TcpClient client = null;
                try
                {
                    // A fresh client is made for each attempt and disposed in the catch blocks
                    // when that attempt fails.
                    client = new TcpClient(AddressFamily.InterNetwork);
                    client.SendTimeout = 1000;
                    client.ReceiveTimeout = 1000;
                    client.NoDelay = true; // 缩短小包响应延迟，加快协议交互

                    using (var timeoutCts = new CancellationTokenSource(attemptTimeout))
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token))
                    {
                        // The linked token fires on the caller's cancellation or on the
                        // per-attempt timeout. A cancellation from the timeout alone does not
                        // match the filter of the first catch, so it lands in the general catch
                        // and is retried.
                        await client.ConnectAsync(ipAddress, port).WithCancellation(linkedCts.Token).ConfigureAwait(false);
                    }

                    // Disconnect on the old client waits up to 1000 ms for its receive loop and
                    // fails any request still pending on it.
                    if (_tcpClient != null) Disconnect(); // 释放上一次的连接
                    _tcpClient = client;
                    _stream = client.GetStream();
                    _isConnected = true;

                    // 启动接收循环（仅一次）
                    _receiveTask = Task.Run(() => ReceiveLoopAsync(token));

                    // 让出执行后检查接收循环是否仍在运行
                    await Task.Yield();
                    // The loop receives the caller's connect token, so cancelling that token later
                    // also stops reading and marks the connection down. This check only sees a
                    // loop that ended at once, such as one that found no stream.
                    if (!_isConnected)
                    {
                        LastConnectError = "接收循环启动失败";
                        CleanupClient();
                        return false;
                    }

                    LastConnectError = null;
                    return true;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    try { client?.Dispose(); } catch { }
                    LastConnectError = "已取消";
                    return false;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    try { client?.Dispose(); } catch { }

                    int left = totalTimeoutMs - (int)sw.ElapsedMilliseconds;
                    // There is no retry when the remaining budget is no longer than one pause; the
                    // loop exits and reports the last exception.
                    if (left <= retryIntervalMs) break;

                    try
                    {
                        await Task.Delay(retryIntervalMs, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        LastConnectError = "已取消";
                        return false;
                    }
                }
            }

            sw.Stop();
            // lastEx is null only when no attempt threw, for example when the token was already
            // cancelled or the budget ran out before an attempt.
            LastConnectError = lastEx != null
                ? $"连接失败（重试 {attempt} 次，用时 {sw.ElapsedMilliseconds}ms）: {lastEx.Message}"
                : $"连接超时（重试 {attempt} 次，用时 {sw.ElapsedMilliseconds}ms）";
            return false;
        }

        // ==================== 高可靠发送并接收（推荐使用） ====================
        public async Task<TcpResult> SendAndReceiveAsync(
            byte[] sendData,
            int timeoutMs,
            CancellationToken token)
        {
            if (!IsConnected)
                return TcpResult.Fail(STMTCPClient.Language.LanguageHelper.SysLang.Cnn_No_Connect);

            if (sendData == null || sendData.Length == 0)
                return TcpResult.Fail(STMTCPClient.Language.LanguageHelper.SysLang.Cnn_NoData_Send);

            TaskCompletionSource<byte[]> tcs;
            lock (this)
            {
                // A second caller arriving while a reply is awaited fails at once instead of
                // queueing.
                if (_pendingResponse != null)
                    return TcpResult.Fail(STMTCPClient.Language.LanguageHelper.SysLang.Cnn_exist_Connect);

                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the receive loop while the loop holds the lock.
                tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingResponse = tcs;
                // The command byte sits at offset 2 of the request and is matched against offset 2
                // of each reply frame. A request of two bytes or fewer stores -1, which no frame
                // byte can equal.
                _pendingCommand = sendData.Length > 2 ? sendData[2] : -1;
                _received.SetLength(0); // 上一请求残留的字节不属于本次应答
            }

            try
            {
                // The slot is filled before writing, so a reply that arrives before WriteAsync
                // returns is still captured.
                await _stream.WriteAsync(sendData, 0, sendData.Length, token).ConfigureAwait(false);

                using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                var timeoutTask = Task.Delay(timeoutMs, delayCts.Token);
                var completed = await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false);
                delayCts.Cancel(); // 应答先到时停止计时器，免得大量计时器留到程序退出

                // On a timeout the slot is freed in finally, so a reply that comes later finds no
                // pending request and is dropped.
                if (completed == timeoutTask)
                {
                    if (token.IsCancellationRequested)
                        return TcpResult.Fail(STMTCPClient.Language.LanguageHelper.SysLang.Err_Cancel);
                    return TcpResult.Fail(STMTCPClient.Language.LanguageHelper.SysLang.Err_Outtime);
                }

                // The reply is the frame that the receive loop gathered (or, if its header is
                // wrong, the bytes read so far), and ValidateResponse judges it.
                byte[] data = await tcs.Task.ConfigureAwait(false);

                // 使用 ProtocolBuilder.ValidateResponse 进行完整协议验证
                string error;
                // Frames that fail the protocol check are still returned as Data, so callers can
                // inspect them.
                if (!ProtocolBuilder.ValidateResponse(data, data.Length, out error))
                    return TcpResult.Fail(error, data);

                return new TcpResult { IsSuccess = true, Data = data, Length = data.Length };
            }
            catch (OperationCanceledException)
            {
                return TcpResult.Fail(STMTCPClient.Language.LanguageHelper.SysLang.Err_Cancel);
            }
            catch (Exception ex)
            {
                // A connection loss signalled by the receive loop or Disconnect arrives here as
                // the IOException set on the pending task.
                return TcpResult.Fail(STMTCPClient.Language.LanguageHelper.SysLang.Err_Send + ": " + ex.Message);
            }
            finally
            {
                lock (this)
                {
                    // The slot is cleared only if it still holds this request, so a newer request
                    // that already took the slot is left alone.
                    if (_pendingResponse == tcs) _pendingResponse = null;
                }
            }
        }

        // ==================== 接收循环（异常退出时通知等待者） ====================
        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            // The stream is captured once, so CleanupClient nulling the field does not change
            // which stream this loop reads.
            var stream = _stream;
            if (stream == null)
            {
                _isConnected = false;
                return;
            }

            try
            {
                // IsConnected turns false after Dispose, so the loop also stops on disposal once
                // the current read returns.
                while (!token.IsCancellationRequested && IsConnected)
                {
                    int bytesRead = await stream.ReadAsync(_receiveBuffer, 0, _receiveBuffer.Length, token).ConfigureAwait(false);
                    // A read of zero bytes means the peer closed its side.
                    if (bytesRead <= 0)
                    {
                        // 对方关闭连接
                        LastConnectError = "对端关闭连接";
                        break;
                    }

                    lock (this)
                    {
                        var pending = _pendingResponse;
                        // Bytes that arrive while no request is pending are dropped. A reply may
                        // take several reads: the bytes are gathered until the length field is met.
                        // A late reply to an earlier request's command is dropped. TrySetResult
                        // ignores any later frame for the same request.
                        if (pending == null) continue;
                        _received.Write(_receiveBuffer, 0, bytesRead);
                        byte[] frame = _received.ToArray();
                        // header is true when byte 0 matches Header1 and byte 1, once present,
                        // matches Header2. Bytes that do not start this way are handed over at
                        // once as they are, and ValidateResponse then judges them.
                        bool header = frame[0] == ProtocolBuilder.Header1 && (frame.Length < 2 || frame[1] == ProtocolBuilder.Header2);
                        // The expected size is the little-endian length field at offsets 3 and 4
                        // plus FrameOverhead. It stays int.MaxValue until five bytes are in, so
                        // gathering continues. Example: length bytes 0x10, 0x00 give 16 +
                        // FrameOverhead.
                        int length = frame.Length < 5 ? int.MaxValue : frame[3] + (frame[4] << 8) + ProtocolBuilder.FrameOverhead;
                        if (header && frame.Length < length) continue;
                        // The buffer is emptied once a frame is complete, so bytes past the
                        // expected length from the same read are lost.
                        _received.SetLength(0);
                        // A frame for another command is discarded, and the request keeps waiting
                        // for its own.
                        if (header && frame[2] != _pendingCommand) continue;
                        // Trims the copy to the expected length.
                        if (header) Array.Resize(ref frame, length);
                        pending.TrySetResult(frame);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LastConnectError = "接收取消";
            }
            catch (ObjectDisposedException)
            {
                LastConnectError = "流已释放";
            }
            catch (Exception)
            {
                _isConnected = false;
            }
            finally
            {
                // Whatever ended the loop, the connection is marked down here.
                _isConnected = false;
                lock (this)
                {
                    var pending = _pendingResponse;
                    // 通知等待者连接已断开，直接失败避免等超时
                    pending?.TrySetException(new IOException(STMTCPClient.Language.LanguageHelper.SysLang.Cnn_IsClose));
                }
            }
        }

        // ==================== 安全清理 ====================
        private void CleanupClient()
        {
            // Disposing the stream and client makes the loop's pending read end with an exception,
            // which exits the loop; errors from disposal are ignored.
            try { _stream?.Dispose(); } catch { }
            try { _tcpClient?.Dispose(); } catch { }
            _stream = null;
            _tcpClient = null;
        }

        public void Disconnect()
        {
            CleanupClient();
            // Blocks the calling thread for at most one second while the loop finishes.
            try { _receiveTask?.Wait(1000); } catch { }
            _receiveTask = null;
            _isConnected = false;

            lock (this)
            {
                var pending = _pendingResponse;
                // Fails a waiting request at once so it does not sit out its timeout; if the
                // loop's finally already did this, TrySetException does nothing.
                pending?.TrySetException(new IOException(STMTCPClient.Language.LanguageHelper.SysLang.Cnn_IsClose));
            }
        }

        public void Dispose()
        {
            // Only the first call disconnects. Afterwards ConnectAsync throws
            // ObjectDisposedException and IsConnected stays false.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Disconnect();
        }
    }
}
