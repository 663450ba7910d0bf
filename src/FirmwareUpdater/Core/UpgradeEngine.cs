/*
 * Runs either an upgrade or a version query for one device through a DeviceCommunicator and
 * records progress in State. StartUpgradeAsync calls RunStepsAsync, which performs the steps in
 * UpgradeStep order and passes each result to Report. Report updates State, raises OnStepCompleted
 * and returns false on failure or after Stop, which ends the run. StartUpgradeAsync then
 * disconnects, sets the final state and raises OnUpgradeCompleted with the last reported result.
 * Stop and Dispose share one token source; after Dispose, Stop does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FirmwareUpdater.Communication;
using FirmwareUpdater.Models;
using FirmwareUpdater.Utilities;
using STMTCPClient.Language;

namespace FirmwareUpdater.Core
{
    /// <summary>
    /// 单台设备的升级引擎
    /// 按顺序执行升级步骤，遇到第一个失败即停止；每步更新 State 并触发一次 OnStepCompleted
    /// </summary>
    public class UpgradeEngine : IDisposable
    {
        // 写入步骤占用的进度区间（%）
        private const int WriteStart = 30;
        /// <summary>
        /// Write progress runs from 30 to 90, leaving 95 and 100 for VerifyCrc and RunApplication.
        /// </summary>
        private const int WriteEnd = 90;

        /// <summary>
        /// The communicator and the token source are created once per engine and never replaced.
        /// After Stop, Report returns false for every later step of this engine, including steps in
        /// a later run.
        /// </summary>
        private readonly DeviceCommunicator _communicator = new DeviceCommunicator();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Holds the result of the most recent Report; it is null until a step has been reported.
        /// </summary>
        private UpgradeResult _lastResult;
        private bool _disposed;

        #region 事件定义

        /// <summary>每个步骤完成时触发（sender 为本引擎）</summary>
        public event EventHandler<UpgradeResult> OnStepCompleted;

        /// <summary>升级结束时触发一次（成功或失败），携带最后一步的结果</summary>
        public event EventHandler<UpgradeResult> OnUpgradeCompleted;

        #endregion

        /// <summary>设备升级状态</summary>
        public DeviceUpgradeState State { get; }

        public UpgradeEngine(DeviceInfo device)
        {
            State = new DeviceUpgradeState { Device = device };
        }

        #region 版本获取

        /// <summary>
        /// 仅获取设备版本；无论成功与否都触发一次 OnStepCompleted
        /// </summary>
        public async Task<bool> BatchDeviceVersionAsync()
        {
            State.IsRunning = true;
            State.StartTime = DateTime.Now;

            // CurrentVersion takes version.Data even when the query fails.
            var version = await _communicator.GetVersionAsync(State.Device.IPAddress, State.Device.Port, _cts.Token);

            State.CurrentVersion = version.Data;
            State.IsSuccess = version.IsSuccess;
            State.IsCompleted = true;
            State.IsRunning = false;
            State.EndTime = DateTime.Now;
            // Progress is 100, not StepProgress, because the version query is the whole job here.
            Report(UpgradeStep.GetVersion, version.IsSuccess, version.ErrMessage, 100);
            return version.IsSuccess;
        }

        #endregion

        #region 升级

        /// <summary>
        /// 执行完整升级流程
        /// </summary>
        /// <param name="isBatch">true 时 path 为固件文件夹（按列表中的序列号找文件），否则为固件文件</param>
        /// <returns>升级是否成功</returns>
        public async Task<bool> StartUpgradeAsync(bool isBatch, UpgradeOptions options, string path)
        {
            State.IsRunning = true;
            State.IsCompleted = false;
            State.StartTime = DateTime.Now;

            bool success = false;
            try
            {
                // Any exception thrown by a step is reported as a failure of whichever step
                // State.CurrentStep last named, at its last progress.
                success = await RunStepsAsync(isBatch, options, path, _cts.Token);
            }
            catch (Exception ex)
            {
                Report(State.CurrentStep, false, ex.Message, State.Progress);
            }

            // Runs after success, failure and exception alike.
            _communicator.Disconnect();

            // 被 Stop() 中止的升级不算完成，门面将其计为已取消
            bool stopped = !success && _cts.IsCancellationRequested;
            // A run only counts as stopped if it did not succeed, so a run that finished before
            // Stop took effect stays successful.
            if (stopped) State.CurrentStep = UpgradeStep.Stopped;
            State.IsRunning = false;
            State.IsCompleted = !stopped;
            State.IsSuccess = success;
            State.EndTime = DateTime.Now;
            // Device.Result is set only on success; otherwise it keeps its earlier value.
            if (success) State.Device.Result = 1;

            // After an exception, this carries the failure reported in the catch block.
            OnUpgradeCompleted?.Invoke(this, _lastResult);
            return success;
        }

        private async Task<bool> RunStepsAsync(bool isBatch, UpgradeOptions options, string path, CancellationToken token)
        {
            var device = State.Device;
            var firmware = device.Firmware;

            var version = await _communicator.GetVersionAsync(device.IPAddress, device.Port, token);
            State.CurrentVersion = version.Data;
            // A failed version query ends the run before any firmware is loaded.
            if (!Report(UpgradeStep.GetVersion, version.IsSuccess, version.ErrMessage)) return false;

            if (isBatch)
            {
                // The single device is wrapped in a sequence so the folder loader, which takes a
                // list, can find its file by serial.
                IEnumerable<DeviceInfo> devices = new[] { device };
                FirmwareParser.LoadFiles(ref devices, path);
            }
            else
            {
                FirmwareParser.ParseFile(path, ref device.Firmware);
            }
            // When the loader leaves no message, the Nofile text is reported.
            if (!Report(UpgradeStep.LoadFirmware, firmware.FileIsOK, firmware.ErrMessage ?? LanguageHelper.SysLang.Nofile)) return false;
            // Every later bootloader command uses the firmware's serial, not the device's.
            string serial = firmware.FileSerialNumber;

            var enter = await _communicator.EnterUpdateModeAsync(device.IPAddress, device.Port, serial, token);
            if (!Report(UpgradeStep.EnterUpdateMode, enter.IsSuccess, enter.ErrMessage)) return false;

            var reset = await _communicator.ResetDeviceAsync(device.IPAddress, device.Port, token);
            if (!Report(UpgradeStep.ResetDevice, reset.IsSuccess, reset.ErrMessage)) return false;

            // This connects to the bootloader port from options, not to device.Port.
            var connect = await _communicator.ConnectTcpAsync(device.IPAddress, options.TcpPort, token);
            if (!Report(UpgradeStep.ConnectTcp, connect.IsSuccess, connect.ErrMessage)) return false;

            var test = await _communicator.TestConnectionAsync(options, serial, token);
            if (!Report(UpgradeStep.TestConnection, test.IsSuccess, test.ErrMessage)) return false;

            var pcb = await _communicator.CheckPcbAsync(options, serial, firmware.PcbCode, token);
            // On failure, Err_Pcb is appended with pcb.Data as the device code and the firmware's
            // code. Trim removes the leading space when ErrMessage is null or empty. Example:
            // 0x1234 against 0x5678 gives "PCB mismatch: device 1234, firmware 5678".
            string pcbDetail = pcb.IsSuccess ? pcb.ErrMessage
                : (pcb.ErrMessage + " " + string.Format(LanguageHelper.SysLang.Err_Pcb, pcb.Data, firmware.PcbCode)).Trim();
            if (!Report(UpgradeStep.CheckPcb, pcb.IsSuccess, pcbDetail)) return false;

            var erase = await _communicator.EraseSectorsAsync(serial, firmware.FileSize, token);
            if (!Report(UpgradeStep.EraseSectors, erase.IsSuccess, erase.ErrMessage)) return false;

            // With no blocks the loop does not run, so there is no WriteSector report and no
            // division by zero.
            int count = firmware.HexList.Count;
            for (int i = 0; i < count; i++)
            {
                var block = firmware.HexList[i];
                var write = await _communicator.WriteSectorAsync(serial, block.Index, block.buf, token);
                // 进度最多每 10% 的块报告一次；失败立即报告
                bool nextTenth = (i + 1) * 10 / count > i * 10 / count;
                // Progress spreads 30–90 over the blocks. For count 25 and i = 2 it is 30 + 60 * 3
                // / 25 = 37, and the last block gives 90.
                if ((!write.IsSuccess || nextTenth)
                    && !Report(UpgradeStep.WriteSector, write.IsSuccess, write.ErrMessage, WriteStart + (WriteEnd - WriteStart) * (i + 1) / count))
                    return false;
            }

            var crc = await _communicator.VerifyCrcAsync(serial, firmware.Crc, token);
            if (!Report(UpgradeStep.VerifyCrc, crc.IsSuccess, crc.ErrMessage)) return false;

            var run = await _communicator.RunApplicationAsync(serial, token);
            // The RunApplication result is the result of the whole run.
            return Report(UpgradeStep.RunApplication, run.IsSuccess, run.ErrMessage);
        }

        /// <summary>
        /// 写入步骤之前的步骤平分 0 ~ WriteStart，之后为 95 与 100
        /// </summary>
        private static int StepProgress(UpgradeStep step)
        {
            // This relies on enum order, with WriteSector = 8. The values are GetVersion 3,
            // LoadFirmware 7, EnterUpdateMode 11, ResetDevice 15, ConnectTcp 18, TestConnection
            // 22, CheckPcb 26 and EraseSectors 30.
            if (step < UpgradeStep.WriteSector)
                return ((int)step + 1) * WriteStart / (int)UpgradeStep.WriteSector;
            // WriteSector would also get 100 here, but RunStepsAsync always passes its own
            // progress for it.
            return step == UpgradeStep.VerifyCrc ? 95 : 100;
        }

        private bool Report(UpgradeStep step, bool ok, string detail)
        {
            return Report(step, ok, detail, StepProgress(step));
        }

        /// <summary>
        /// 更新 State 并触发 OnStepCompleted；返回是否继续（成功且未被停止）
        /// </summary>
        private bool Report(UpgradeStep step, bool ok, string detail, int progress)
        {
            // State is updated before the event is raised, so handlers see the new step.
            State.CurrentStep = step;
            State.LastMessage = detail;
            State.Progress = progress;

            _lastResult = new UpgradeResult
            {
                IsSuccess = ok,
                CmdStep = step.ToString(),
                Detail = detail,
                Index = State.Device.Index,
                Step = step,
                ProgressPercent = progress,
                Duration = DateTime.Now - State.StartTime
            };
            OnStepCompleted?.Invoke(this, _lastResult);

            // A successful step still ends the run if Stop was called meanwhile.
            return ok && !_cts.IsCancellationRequested;
        }

        #endregion

        #region 停止与释放

        /// <summary>
        /// 停止升级（取消当前与后续步骤）
        /// </summary>
        public void Stop()
        {
            // The disposed check matters because CancellationTokenSource.Cancel throws
            // ObjectDisposedException once the source is disposed.
            if (!_disposed) _cts.Cancel();
        }

        public void Dispose()
        {
            // A repeated Dispose returns here without releasing anything twice.
            if (_disposed) return;
            _disposed = true;
            _communicator.Dispose();
            _cts.Dispose();
        }

        #endregion
    }
}
