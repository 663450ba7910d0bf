// Stand-in for a networked controller, for runs and tests without hardware. It is not the
// device's firmware: it plays one device on a loopback address, written from what the updater
// sends. HTTP: GET /HttpApi.xml?Cmd=GetVersion|UpdateFirmware|ResetSystem. After UpdateFirmware,
// ResetSystem "restarts" it into its bootloader, which then accepts TCP frames (0x55 0xAA, command,
// length, payload, checksum) to test, check the PCB, erase, write, verify by CRC and run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FirmwareUpdater.Core;

namespace DeviceStandIn
{
    /// <summary>
    /// One stand-in device: its HTTP API and, after a reset with an upgrade pending, its bootloader.
    /// </summary>
    public class StandInDevice : IDisposable
    {
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte BLANK = 0, FIRST = 1, SAME = 2, NOTSAME = 3;

        private readonly object _lock = new object();
        private TcpListener _http;
        private TcpListener _bootloader;
        private volatile bool _upgradePending;

        public string IPAddress { get; }
        public string Serial { get; private set; }
        public ushort PcbCode { get; }
        public int CpuId { get; set; } = 22187;
        public int HttpPort { get; set; } = 80;
        public int TcpPort { get; set; } = new UpgradeOptions().TcpPort;

        /// <summary>The flash that the bootloader erases and writes.</summary>
        public byte[] Flash { get; private set; } = new byte[0];

        public StandInDevice(string ip, string serial, ushort pcbCode)
        {
            IPAddress = ip;
            Serial = serial ?? "";
            PcbCode = pcbCode;
        }

        public void Start()
        {
            _http = new TcpListener(System.Net.IPAddress.Parse(IPAddress), HttpPort);
            _http.Start();
            AcceptLoop(_http, ServeHttp);
        }

        public void Dispose()
        {
            _http?.Stop();
            StopBootloader();
        }

        private static void AcceptLoop(TcpListener listener, Action<NetworkStream> serve)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; } // the listener was stopped
                    var _ = Task.Run(() =>
                    {
                        using (client)
                        {
                            try { serve(client.GetStream()); }
                            catch (Exception) { } // the peer went away or sent a broken frame
                        }
                    });
                }
            });
        }

        #region HTTP API

        private void ServeHttp(NetworkStream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) return;
                head.Append((char)b);
            }

            // "GET /HttpApi.xml?Cmd=...&Serial=... HTTP/1.1"
            string target = head.ToString().Split(' ')[1];
            var query = new Dictionary<string, string>();
            int q = target.IndexOf('?');
            foreach (string pair in q < 0 ? new string[0] : target.Substring(q + 1).Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                query[kv[0]] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            query.TryGetValue("Cmd", out string cmd);
            query.TryGetValue("Serial", out string serial);

            byte[] body = Encoding.UTF8.GetBytes(Answer(cmd, serial));
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: "
                + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
        }

        private string Answer(string cmd, string serial)
        {
            switch (cmd)
            {
                case "GetVersion":
                    return "{\"Cpu_Id\":" + CpuId + ",\"Version\":\"V3.21-H0.0-2025/07/30-11:17:09\",\"Serial\":\"" + Serial + "\"}";
                case "UpdateFirmware":
                    _upgradePending = true;
                    return "{\"err_code\":0,\"errMessage\":\"Upgrade S/N" + serial + "!\"}";
                case "ResetSystem":
                    if (_upgradePending) StartBootloader();
                    return "{\"err_code\":0}";
                default:
                    return "{\"err_code\":1}";
            }
        }

        #endregion

        #region Bootloader

        private void StartBootloader()
        {
            lock (_lock)
            {
                _upgradePending = false;
                if (_bootloader != null) return;
                _bootloader = new TcpListener(System.Net.IPAddress.Parse(IPAddress), TcpPort);
                _bootloader.Start();
                AcceptLoop(_bootloader, ServeBootloader);
            }
        }

        private void StopBootloader()
        {
            lock (_lock)
            {
                _bootloader?.Stop();
                _bootloader = null;
            }
        }

        private void ServeBootloader(NetworkStream stream)
        {
            while (true)
            {
                byte[] head = ReadExactly(stream, 5);
                int n = head[3] + (head[4] << 8);
                byte[] rest = ReadExactly(stream, n + 1);
                byte[] payload = new byte[n];
                Array.Copy(rest, payload, n);

                int sum = head[2] + head[3] + head[4];
                foreach (byte b in payload) sum += b;
                bool run = false;
                byte[] reply = head[0] == 0x55 && head[1] == 0xAA && (byte)sum == rest[n]
                    ? Handle(head[2], payload, ref run)
                    : Frame(head[2], NAK);
                stream.Write(reply, 0, reply.Length); // one write for each reply

                if (run)
                {
                    StopBootloader(); // back to the application
                    return;
                }
            }
        }

        private byte[] Handle(byte cmd, byte[] payload, ref bool run)
        {
            switch (cmd)
            {
                case 0x01: // Test: the status of the serial that was sent
                    string sent = Encoding.ASCII.GetString(payload);
                    byte status;
                    if (Serial == "" && sent == "") status = BLANK;
                    else if (Serial == "") { Serial = sent; status = FIRST; }
                    else status = Serial == sent ? SAME : NOTSAME;
                    return Frame(cmd, ACK, status);
                case 0x02: // CheckPcb: flag, PCB code, serial
                    ushort code = (ushort)(payload[1] + (payload[2] << 8));
                    string serial = Encoding.ASCII.GetString(payload, 3, payload.Length - 3);
                    bool match = code == PcbCode && (payload[0] == 0 || serial == Serial);
                    return Frame(cmd, match ? ACK : NAK, (byte)PcbCode, (byte)(PcbCode >> 8));
                case 0x03: // Erase: size
                    var flash = new byte[BitConverter.ToUInt32(payload, 0)];
                    for (int i = 0; i < flash.Length; i++) flash[i] = 0xFF;
                    Flash = flash;
                    return Frame(cmd, ACK);
                case 0x04: // Write: block index, block
                    int offset = (payload[0] + (payload[1] << 8)) * FirmwareImage.BlockSize;
                    int length = payload.Length - 2;
                    if (offset + length > Flash.Length) return Frame(cmd, NAK);
                    Buffer.BlockCopy(payload, 2, Flash, offset, length);
                    return Frame(cmd, ACK);
                case 0x05: // VerifyCrc: the flash's own CRC
                    ushort crc = FirmwareImage.Crc16(Flash);
                    return Frame(cmd, ACK, (byte)crc, (byte)(crc >> 8));
                case 0x06: // Run
                    run = true;
                    return Frame(cmd, ACK);
                default:
                    return Frame(cmd, NAK);
            }
        }

        private static byte[] Frame(byte cmd, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 6];
            frame[0] = 0x55;
            frame[1] = 0xAA;
            frame[2] = cmd;
            frame[3] = (byte)payload.Length;
            frame[4] = (byte)(payload.Length >> 8);
            payload.CopyTo(frame, 5);
            int sum = 0;
            for (int i = 2; i < frame.Length - 1; i++) sum += frame[i];
            frame[frame.Length - 1] = (byte)sum;
            return frame;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        #endregion
    }
}
