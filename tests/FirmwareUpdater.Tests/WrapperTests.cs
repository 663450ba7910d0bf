/*
 * Runs HttpClientWrapper and TcpClientWrapper against a TcpListener on a loopback port the system
 * picks, scripted per test. ServeHttp answers any number of connections, each on its own task, and
 * records every request head. ServeTcp serves one connection, reading one request per script step
 * before writing that step's reply parts with delays. The listener starts in the constructor and
 * stops in Dispose, and xUnit makes a new instance per test, so each test has its own port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FirmwareUpdater.Communication;
using FirmwareUpdater.Communication.Protocol;
using STMTCPClient.DB;
using STMTCPClient.Language;
using Xunit;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// The HTTP and TCP wrappers against a loopback peer that each test scripts.
    /// </summary>
    public class WrapperTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Port reads the chosen one after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public WrapperTests() => _listener.Start();

        public void Dispose() => _listener.Stop();

        private int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private string Url => "http://127.0.0.1:" + Port + "/HttpApi.xml";

        /// <summary>Answers every HTTP request with 200 after the delay, then closes its connection.</summary>
        private List<string> ServeHttp(int delayMs)
        {
            // Returned at once and filled as requests arrive. The list is locked because each
            // connection adds from its own task.
            var heads = new List<string>();
            Task.Run(async () =>
            {
                // Loops until Dispose stops the listener and the accept fails, which ends the
                // task.
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    var _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var head = new StringBuilder();
                            // Reads one byte at a time up to the blank line that ends the headers;
                            // a negative read means the client closed first.
                            while (!head.ToString().EndsWith("\r\n\r\n"))
                            {
                                int b = stream.ReadByte();
                                if (b < 0) return;
                                head.Append((char)b);
                            }
                            lock (heads) heads.Add(head.ToString());
                            // Takes the Content-Length value and reads that many body bytes, so
                            // the request is fully consumed before the reply is sent.
                            int length = head.ToString().Contains("Content-Length: ") ? int.Parse(head.ToString().Split(new[] { "Content-Length: " }, 0)[1].Split('\r')[0]) : 0;
                            for (int i = 0; i < length; i++) stream.ReadByte();
                            await Task.Delay(delayMs);
                            // 14 is the length of the JSON body, and Connection: close tells the
                            // client the socket ends with this reply.
                            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 14\r\nConnection: close\r\n\r\n{\"err_code\":0}");
                            stream.Write(reply, 0, reply.Length);
                        }
                    });
                }
            });
            return heads;
        }

        [Fact]
        public async Task Http_PostWaitsForTheConfiguredTimeout()
        {
            // A 1300 ms delay would fail any timeout shorter than that, so both calls succeeding
            // shows the timeout set by 3 covers it.
            ServeHttp(1300);
            var http = new HttpClientWrapper(3);

            var post = await http.PostAsync<Dictionary<string, object>>(Url, new { Cmd = "Test" }, CancellationToken.None);
            var custom = await http.SendCustomRequestAsync("GET", Url);

            Assert.True(post.IsSuccess, post.ErrorMessage);
            Assert.True(custom.IsSuccess, custom.ErrorMessage);
        }

        [Fact]
        public async Task Http_SendsTheDeviceAccountFromTheSettings()
        {
            var heads = ServeHttp(0);
            string ini = Path.GetTempFileName();
            File.WriteAllText(ini, "[Device]\nUserName=operator\nPassword=secret\n");
            _ = LanguageHelper.SysLang; // its first use points IniHelper at the program's settings file
            string settings = IniHelper.FILEPATH;
            // The temp file serves as the settings file only while the wrapper is built. The
            // request comes after the file is restored and deleted, so the account must be read at
            // construction.
            IniHelper.FILEPATH = ini;
            var http = new HttpClientWrapper();
            IniHelper.FILEPATH = settings;
            File.Delete(ini);

            Assert.True((await http.GetAsync<Dictionary<string, object>>(Url, CancellationToken.None)).IsSuccess);
            // The header carries the Basic form: Base64 of the user name, a colon and the password
            // from the file.
            Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("operator:secret")), heads[0]);
        }

        /// <summary>Accepts one TCP client, then for each script step reads a request and writes the reply's parts.</summary>
        private void ServeTcp(params (int delayMs, byte[] part)[][] replies)
        {
            // Each step's request is taken by one read of up to 4096 bytes, so the request is
            // expected to arrive whole.
            Task.Run(async () =>
            {
                using (var client = await _listener.AcceptTcpClientAsync())
                {
                    var stream = client.GetStream();
                    foreach (var reply in replies)
                    {
                        await stream.ReadAsync(new byte[4096], 0, 4096);
                        foreach (var (delayMs, part) in reply)
                        {
                            await Task.Delay(delayMs);
                            await stream.WriteAsync(part, 0, part.Length);
                        }
                    }
                    // Holds the connection open after the script, so the client never sees it
                    // close during its reads.
                    await Task.Delay(3000);
                }
            });
        }

        [Fact]
        public async Task Tcp_ReplyIsTheWholeFrameOfItsOwnRequest()
        {
            byte[] crc = ProtocolBuilder.BuildCrcRequest(0x1234);           // command 0x05, echoed as the late reply
            byte[] test = ProtocolBuilder.BuildTestRequest("810142");      // command 0x01
            byte[] reply = ProtocolBuilder.BuildTestRequest("\u0006\u0002"); // its reply: ACK, SAME
            // The server answers the first request only after 300 ms, past its 100 ms limit. The
            // second call therefore meets that stale 0x05 frame before its own reply.
            ServeTcp(new[] { (300, crc) },                                                    // too late for the first request
                     new[] { (0, reply.Take(3).ToArray()), (50, reply.Skip(3).ToArray()) }); // split across two reads
            var tcp = new TcpClientWrapper();
            Assert.True(await tcp.ConnectAsync("127.0.0.1", Port, CancellationToken.None));

            // This call fails at 100 ms, and the echoed frame arrives later on the same
            // connection.
            var late = await tcp.SendAndReceiveAsync(crc, 100, CancellationToken.None);
            var split = await tcp.SendAndReceiveAsync(test, 1000, CancellationToken.None);

            Assert.False(late.IsSuccess);
            Assert.True(split.IsSuccess, split.ErrorMessage);
            // The 0x01 reply is returned whole, joined from both parts, and the stale frame is not
            // in it.
            Assert.Equal(reply, split.Data);
            tcp.Dispose();
        }
    }
}
