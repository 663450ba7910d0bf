/*
 * Runs UpgradeServiceFacade's batch version query, batch upgrade, single upgrade and StopAll
 * against StandInDevice instances, then checks device flash, serials, step results and batch
 * summaries. Each test starts devices with Device() and writes firmware with Firmware() into its
 * own temp folder. xUnit builds a new class instance per test, so all fields belong to one test.
 * The constructor's handlers collect every step result into _steps and keep the latest summary in
 * _summary, which the tests read after awaiting the facade. Dispose stops the facade, then the
 * devices, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DeviceStandIn;
using FirmwareUpdater.Models;
using FirmwareUpdater.Services;
using STMTCPClient.Language;
using TFTPClientApp;
using Xunit;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// The device jobs through UpgradeServiceFacade, against stand-in devices on loopback
    /// addresses (HTTP port 80, bootloader port 5000), one address range per test.
    /// </summary>
    public class DeviceJobTests : IDisposable
    {
        private readonly List<StandInDevice> _devices = new List<StandInDevice>();
        /// <summary>
        /// Holds step results in the order they are raised. The handler locks the list so adds stay
        /// intact if results arrive on several threads at once.
        /// </summary>
        private readonly List<UpgradeResult> _steps = new List<UpgradeResult>();
        private readonly UpgradeServiceFacade _facade = new UpgradeServiceFacade();
        /// <summary>
        /// Firmware images and device lists are written here, and batch upgrades receive this
        /// folder as the place to find firmware.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fwu-jobs-" + Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Replaced on every OnBatchCompleted, so after two runs it holds only the second run's
        /// summary.
        /// </summary>
        private Models.UpgradeSummary _summary;

        public DeviceJobTests()
        {
            // This handler is subscribed first, so handlers a test adds later run after the result
            // is already in _steps.
            _facade.OnDeviceStepCompleted += (s, e) => { lock (_steps) _steps.Add(e); };
            _facade.OnBatchCompleted += (s, e) => _summary = e;
        }

        public void Dispose()
        {
            // The facade is disposed before the devices, and the recursive delete then removes
            // every file the test wrote.
            _facade.Dispose();
            _devices.ForEach(d => d.Dispose());
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The default PCB code equals the one the tests write into firmware, so device and image
        /// agree unless a test passes another code.
        /// </summary>
        private StandInDevice Device(string ip, string serial, ushort pcbCode = 0x1A2B)
        {
            var device = new StandInDevice(ip, serial, pcbCode);
            device.Start();
            _devices.Add(device);
            return device;
        }

        /// <summary>
        /// Returns the image file's path and, through data, the bytes a device's flash should hold
        /// after a successful write.
        /// </summary>
        private string Firmware(string serial, ushort pcbCode, out byte[] data)
        {
            // The file is named after the serial, and the batch test shows each device receiving
            // the image whose name matches its serial.
            string file = Path.Combine(_dir, serial + ".bin");
            data = FirmwareImage.Write(file, serial, pcbCode, 20);
            return file;
        }

        [Fact]
        public async Task BatchVersion_FillsTheSerialAndCountsASilentDeviceAsFailed()
        {
            Device("127.0.0.21", "810142");
            var devices = new[] { new DeviceInfo { IPAddress = "127.0.0.21" }, new DeviceInfo { IPAddress = "127.0.0.22" } };

            await _facade.StartBatchGetVerAsync(devices);

            // The answering device's serial is written into the caller's DeviceInfo, so the array
            // itself carries the result.
            Assert.Equal("810142", devices[0].Firmware.DeviceSerialNumber);
            Assert.Null(devices[1].Firmware.DeviceSerialNumber);
            Assert.Equal(1, _summary.Success);
            Assert.Equal(1, _summary.Failed);

            await _facade.StartBatchGetVerAsync(devices); // a second query counts only its own devices
            // Two devices per run give 2, not 4, so the counts start over with each batch.
            Assert.Equal(2, _summary.Total);
        }

        [Fact]
        public async Task BatchUpgrade_WritesEachFlashAndMarksTheListOK()
        {
            var known = Device("127.0.0.31", "810142");
            // An empty serial marks a device that has none yet, and its list line gives it 810143.
            var blank = Device("127.0.0.32", "");
            Firmware("810142", 0x1A2B, out byte[] image1);
            Firmware("810143", 0x1A2B, out byte[] image2);
            string list = Path.Combine(_dir, "devices.txt");
            File.WriteAllLines(list, new[] { "127.0.0.31 810142", "127.0.0.32 810143" });
            var text = new TTextHelper();
            // Turns the list file into DeviceInfo objects carrying each line's serial; the error
            // text is discarded.
            Assert.True(text.OpenTxtFile(list, out _));
            var devices = text.Lists.ToList();

            await _facade.StartBatchUpgradeAsync(devices, _dir);

            // On failure the message lists each step and its detail, so the failing step is
            // visible.
            Assert.True(_summary.AllSuccess, string.Join("\n", _steps.Select(s => s.CmdStep + " " + s.Detail)));
            Assert.Equal(image1, known.Flash);
            Assert.Equal(image2, blank.Flash);
            Assert.Equal("810143", blank.Serial); // FIRST: the new device keeps the serial it was given
            // Result 1 is what SaveBackTxtFile turns into the OK prefix asserted below.
            Assert.All(devices, d => Assert.Equal(1, d.Result));
            // Each device rewrites its own line, so both lines gain OK and keep their address and
            // serial.
            devices.ForEach(text.SaveBackTxtFile);
            Assert.Equal(new[] { "OK 127.0.0.31 810142", "OK 127.0.0.32 810143" }, File.ReadAllLines(list));
        }

        [Fact]
        public async Task SingleUpgrade_WritesTheFlashFromAFile()
        {
            // The device has no serial, so the file's serial 810145 is accepted. In the theory
            // below, a device with 810142 refuses another file serial.
            var device = Device("127.0.0.41", "");
            string file = Firmware("810145", 0x1A2B, out byte[] image);

            Assert.True(await _facade.StartSingleUpgradeAsync(new DeviceInfo { IPAddress = "127.0.0.41" }, file));

            Assert.Equal(image, device.Flash);
            // The last reported step of a successful run is RunApplication.
            Assert.Equal(UpgradeStep.RunApplication, _steps.Last().Step);
            Assert.True(_summary.AllSuccess);
        }

        [Theory]
        [InlineData("127.0.0.51", "810146", 0x1A2B, UpgradeStep.TestConnection)] // the firmware's serial is not the device's
        [InlineData("127.0.0.52", "810142", 0x3C4D, UpgradeStep.CheckPcb)]       // the firmware is for another PCB
        public async Task SingleUpgrade_StopsAtTheFailingCheck(string ip, string fileSerial, ushort filePcb, UpgradeStep failedStep)
        {
            // The device always has serial 810142 and PCB 0x1A2B. Each case changes just one of
            // these in the firmware, so exactly one check fails.
            var device = Device(ip, "810142");
            string file = Firmware(fileSerial, filePcb, out _);

            Assert.False(await _facade.StartSingleUpgradeAsync(new DeviceInfo { IPAddress = ip }, file));

            var last = _steps.Last();
            Assert.False(last.IsSuccess);
            Assert.Equal(failedStep, last.Step);
            Assert.Equal(1, _summary.Failed);
            // The flash stays empty because the job stopped before any sector was written.
            Assert.Equal(new byte[0], device.Flash);
            // The detail is the failing check's own message; Err_Pcb is formatted with the
            // device's code first and the file's second.
            if (failedStep == UpgradeStep.TestConnection)
                Assert.Equal(LanguageHelper.SysLang.SerialStatus3, last.Detail);
            else
                Assert.Equal(string.Format(LanguageHelper.SysLang.Err_Pcb, 0x1A2B, 0x3C4D), last.Detail);
        }

        [Fact]
        public async Task StopAll_DuringTheWriteEndsTheRunAsStopped()
        {
            Device("127.0.0.61", "810142");
            string file = Firmware("810142", 0x1A2B, out _);
            IReadOnlyList<DeviceUpgradeState> states = null;
            // Added after the constructor's handler, so _steps already holds this WriteSector
            // result when the stop is issued.
            _facade.OnDeviceStepCompleted += (s, e) =>
            {
                // The null check makes the snapshot and the stop happen only once, on the first
                // sector write.
                if (e.Step == UpgradeStep.WriteSector && states == null)
                {
                    states = _facade.GetAllStates();
                    _facade.StopAll();
                }
            };

            // A stopped single upgrade reports false rather than throwing.
            Assert.False(await _facade.StartSingleUpgradeAsync(new DeviceInfo { IPAddress = "127.0.0.61" }, file));

            // The state read during the write is expected to show Stopped, and not completed, once
            // the run returns.
            Assert.Equal(UpgradeStep.Stopped, states.Single().CurrentStep);
            Assert.False(states.Single().IsCompleted);
            // Exactly one WriteSector step means no further sector was written after StopAll.
            Assert.Equal(1, _steps.Count(s => s.Step == UpgradeStep.WriteSector));
        }

        [Fact]
        public async Task StopAll_DuringABatchCountsItsDevicesAndLeavesTheNextRunRunning()
        {
            Device("127.0.0.71", "810142");
            Firmware("810142", 0x1A2B, out _);
            var silent = new TcpListener(IPAddress.Parse("127.0.0.72"), 80); // takes the request, never answers
            silent.Start();
            var device = new DeviceInfo { IPAddress = "127.0.0.71" };
            // Setting the file serial lets the batch find 810142.bin in _dir, as the blank device
            // found its image from its list line.
            device.Firmware.FileSerialNumber = "810142";
            Task next = null;
            var summaries = new List<Models.UpgradeSummary>();
            // Collects every summary in order, so the stopped upgrade's summary comes first.
            _facade.OnBatchCompleted += (s, e) => summaries.Add(e);
            _facade.OnDeviceStepCompleted += (s, e) =>
            {
                if (e.Step == UpgradeStep.WriteSector && next == null)
                {
                    // Stopping and starting a new query inside the same handler makes the second
                    // run begin before the stopped batch has returned.
                    _facade.StopAll();
                    next = _facade.StartBatchGetVerAsync(new[] { new DeviceInfo { IPAddress = "127.0.0.72" } });
                }
            };

            await _facade.StartBatchUpgradeAsync(new[] { device }, _dir);

            Assert.Equal(1, summaries[0].Total);
            // The stopped batch counts its only device as cancelled rather than failed.
            Assert.Equal(1, summaries[0].Cancelled);
            Assert.True(_facade.IsRunning); // the version query started after the stop
            // Waits for the query to the silent listener to finish before checking that nothing is
            // running.
            await next;
            Assert.False(_facade.IsRunning);
            // The listener is stopped last, after the query that used it has ended.
            silent.Stop();
        }
    }
}
