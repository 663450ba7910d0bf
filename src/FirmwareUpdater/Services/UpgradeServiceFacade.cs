/*
 * Runs firmware upgrades and version queries on one or many devices by creating an UpgradeEngine
 * per device, keeping the engines in _engines and relaying their events to the UI. Batch methods
 * start every engine at once, await them all with Task.WhenAll, then count each engine's State
 * into a Models.UpgradeSummary raised through OnBatchCompleted. _isRunning makes each start method
 * return at once while another run is active; completion handlers, the end of a batch, StopAll and
 * Reset clear it. StopAll empties _engines, and a batch uses that list afterwards to tell whether
 * it was stopped midway.
 */
using FirmwareUpdater.Communication;
using FirmwareUpdater.Core;
using FirmwareUpdater.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FirmwareUpdater.Services
{
    /// <summary>
    /// 升级服务门面类
    /// 封装完整的升级流程逻辑，UI 只需调用本类的方法即可
    /// </summary>
    public class UpgradeServiceFacade : IDisposable
    {
        /// <summary>
        /// Holds the engines of the current run; GetAllStates, StopAll, ClearCompleted and Dispose
        /// act only on what this list holds.
        /// </summary>
        private readonly List<UpgradeEngine> _engines = new List<UpgradeEngine>();
        private bool _isBatchMode;
        private bool _isRunning;
        private bool _disposed;
        public string Path = "";

        #region 事件定义

        /// <summary>当前设备有一个步骤完成时触发（用于 UI 刷新单个 Item）</summary>
        public event EventHandler<UpgradeResult> OnDeviceStepCompleted;

        /// <summary>批量升级全部完成时触发（比 OnUpgradeCompleted 更适合 UI 消费）</summary>
        public event EventHandler<Models.UpgradeSummary> OnBatchCompleted;

        /// <summary>单设备升级完成时触发（兼容旧接口）</summary>
        public event EventHandler<UpgradeResult> OnUpgradeCompleted;

        #endregion

        #region 公开属性

        /// <summary>获取所有设备的升级状态</summary>
        public IReadOnlyList<DeviceUpgradeState> GetAllStates() => _engines.Select(e => e.State).ToList().AsReadOnly();

        #endregion
        #region 公开属性

        /// <summary>是否正在执行升级</summary>
        public bool IsRunning => _isRunning;

        /// <summary>是否为批量模式</summary>
        public bool IsBatchMode => _isBatchMode;


        /// <summary>清除事件订阅（切换页面时调用，防止旧页面处理器干扰新页面）</summary>
        public void ClearEvents()
        {
            // Nulling the events before Reset means anything raised during or after the reset
            // reaches no handler of the page being left.
            OnUpgradeCompleted = null;
            OnBatchCompleted = null;
            OnDeviceStepCompleted = null;
            Reset(); // 彻底清空引擎列表，防止旧页面的引擎继续执行
        }

        #endregion

        #region 单设备升级

        /// <summary>
        /// 启动单设备升级（用于设备详情页）
        /// </summary>
        /// <param name="device">目标设备</param>
        /// <param name="options">升级选项</param>
        /// <returns>升级是否成功启动</returns>
        public async Task<bool> StartSingleUpgradeAsync(DeviceInfo device, string path, UpgradeOptions options = null)
        {
            // Returns false without touching any state when another run is active.
            if (_isRunning) return false;

            _isBatchMode = false;
            _isRunning = true;
            
            if (options == null)
            {
                options = new UpgradeOptions();
            }
            
            // Unlike the batch methods, this does not clear _engines first, so earlier engines
            // stay listed until StopAll, ClearCompleted or Reset.
            var engine = new UpgradeEngine(device);
            _engines.Add(engine);

            // 订阅步骤完成事件（用于实时刷新 UI）
            engine.OnStepCompleted += (s, e) =>
            {
                OnDeviceStepCompleted?.Invoke(s, e);
            };

            // 订阅最终完成事件
            engine.OnUpgradeCompleted += (s, e) =>
            {
                // Single mode raises OnBatchCompleted, not OnUpgradeCompleted, with a one-device
                // summary: a failed engine gives Total 1, Success 0, Failed 1 and Cancelled 0.
                _isRunning = false;
                OnBatchCompleted?.Invoke(this, new Models.UpgradeSummary
                {
                    Total = 1,
                    Success = e.IsSuccess ? 1 : 0,
                    Failed = e.IsSuccess ? 0 : 1
                });
            };

            // Only the handler above or StopAll/Reset clears _isRunning, so a run that never
            // raises OnUpgradeCompleted makes every later start return false until one of those is
            // called.
            return await engine.StartUpgradeAsync(false, options, path);
        }

        #endregion

        #region 批量升级

        /// <summary>
        /// 启动批量升级（用于设备列表页）
        /// </summary>
        /// <param name="devices">目标设备列表</param>
        /// <param name="options">升级选项</param>
        public async Task StartBatchUpgradeAsync(
            IEnumerable<DeviceInfo> devices,
            string path,
            UpgradeOptions options = null)
        {
            if (_isRunning) return;

            // Clearing first means GetAllStates and StopAll see only this batch's engines.
            _engines.Clear();
            _isBatchMode = true;
            _isRunning = true;
            
            if (options == null)
            {
                options = new UpgradeOptions();
            }
            
            // The sequence is materialised once; an empty list finishes at once with a Total 0
            // summary and _isRunning cleared.
            var deviceList = devices.ToList();
            var tasks = new List<Task>();
            var engines = new List<UpgradeEngine>(); // 本次运行的引擎（StopAll 会清空 _engines）

            foreach (var device in deviceList)
            {
                var engine = new UpgradeEngine(device);
                _engines.Add(engine);
                engines.Add(engine);

                // 单设备步骤完成事件
                engine.OnStepCompleted += (s, e) =>
                {
                    OnDeviceStepCompleted?.Invoke(s, e);
                };

                // 单设备升级完成事件
                engine.OnUpgradeCompleted += (s, e) => 
                { 
                    // In batch mode each device's final result goes out through
                    // OnUpgradeCompleted, and the run as a whole ends with OnBatchCompleted.
                    OnUpgradeCompleted?.Invoke(s, e); 
                };

                // 启动单设备升级（不等待，让所有设备并行执行）
                tasks.Add(engine.StartUpgradeAsync(true, options, path));
            }

            // 等待所有设备升级完成
            await Task.WhenAll(tasks);

            // 所有设备升级完成（停止后已开始的新运行不受影响）
            if (engines.All(_engines.Contains)) _isRunning = false;

            // 统计结果
            var summary = new Models.UpgradeSummary
            {
                Total = engines.Count,
                Success = engines.Count(e => e.State.IsSuccess && e.State.IsCompleted),
                Failed = engines.Count(e => !e.State.IsSuccess && e.State.IsCompleted),
                Cancelled = engines.Count(e => e.State.CurrentStep == UpgradeStep.Stopped)
            };

            // The summary is raised even after StopAll. If StopAll ran mid-batch, this run's
            // engines are no longer in _engines, so the check above leaves _isRunning as it was:
            // false from StopAll, or true if a new run has started since. Success and Failed both
            // require IsCompleted, so an engine that never completed counts as neither.
            OnBatchCompleted?.Invoke(this, summary);
        }

        /// <summary>
        /// 启动批量版本获取（用于设备列表页）
        /// 仅获取设备版本信息，不执行升级步骤
        /// </summary>
        /// <param name="devices">目标设备列表</param>
        public async Task StartBatchGetVerAsync(IEnumerable<DeviceInfo> devices)
        {
            // Uses the same guard and setup as the batch upgrade, but each engine only queries its
            // device's version.
            if (_isRunning) return;

            _engines.Clear();
            _isBatchMode = true;
            _isRunning = true;
            var deviceList = devices.ToList();
            var tasks = new List<Task>();
            var engines = new List<UpgradeEngine>(); // 本次运行的引擎（StopAll 会清空 _engines）

            foreach (var device in deviceList)
            {
                var engine = new UpgradeEngine(device);
                _engines.Add(engine);
                engines.Add(engine);

                // 单设备步骤完成事件
                engine.OnStepCompleted += (s, e) =>
                {
                    // After a successful step, the serial from the version response is copied into
                    // the device's firmware info only when none is set yet, so an existing serial
                    // is kept. This happens before the UI is notified, so handlers see the filled
                    // value.
                    if (engine.State.IsSuccess)
                        if (string.IsNullOrEmpty(device.Firmware.DeviceSerialNumber) && engine.State.CurrentVersion != null)
                        {
                            device.Firmware.DeviceSerialNumber = engine.State.CurrentVersion.DeviceSerialNumber;
                        }

                    OnDeviceStepCompleted?.Invoke(s, e);
                };

                // 启动单设备版本获取（不等待，让所有设备并行执行）
                tasks.Add(engine.BatchDeviceVersionAsync());
            }

            // 等待所有设备完成
            await Task.WhenAll(tasks);


            // 所有设备完成（停止后已开始的新运行不受影响）
            if (engines.All(_engines.Contains)) _isRunning = false;

            // 统计结果
            var summary = new Models.UpgradeSummary
            {
                Total = engines.Count,
                Success = engines.Count(e => e.State.IsSuccess),
                Failed = engines.Count(e => !e.State.IsSuccess && e.State.IsCompleted),
                Cancelled = engines.Count(e => e.State.CurrentStep == UpgradeStep.Stopped)
            };

            // Unlike the upgrade summary, Success here counts IsSuccess alone, without requiring
            // IsCompleted.
            OnBatchCompleted?.Invoke(this, summary);
        }


        /// <summary>
        /// Queries one device without batch bookkeeping: the engine is not added to _engines, so
        /// GetAllStates, StopAll and ClearCompleted do not reach it.
        /// </summary>
        public async Task<bool> GetDeviceVersionAsync(DeviceInfo device)
        {
            if (_isRunning) return false;

            _isBatchMode = false;
            _isRunning = true;

            var engine = new UpgradeEngine(device);


            engine.OnStepCompleted += (s, e) =>
            {
                // _isRunning clears on the first step event, before subscribers are notified, not
                // when the awaited call returns.
                _isRunning = false;

                OnDeviceStepCompleted?.Invoke(s, e);
            };


            return await engine.BatchDeviceVersionAsync();
        }
        #endregion

        #region 停止控制

        /// <summary>
        /// 停止所有设备的升级并清空引擎列表
        /// </summary>
        public void StopAll()
        {
            // Each engine is told to stop before the list is emptied; a batch still awaiting its
            // tasks detects this afterwards because its engines are missing from _engines.
            foreach (var engine in _engines)
            {
                engine.Stop();
            }

            _engines.Clear();
            _isRunning = false;
        }

        /// <summary>
        /// 清除已完成或已停止的设备
        /// </summary>
        public void ClearCompleted()
        {
            // Removing an engine while its batch is still awaiting makes that batch's final check
            // fail, so that batch does not clear _isRunning.
            _engines.RemoveAll(e => e.State.IsCompleted || e.State.CurrentStep == UpgradeStep.Stopped);
        }

        /// <summary>
        /// 重置所有状态（切换页面时调用）
        /// </summary>
        public void Reset()
        {
            // StopAll already clears _isRunning; Reset also leaves batch mode.
            StopAll();
            _isRunning = false;
            _isBatchMode = false;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // _disposed turns a second call into a no-op; _isRunning and the event subscriptions
            // are not changed here.
            if (_disposed) return;
            _disposed = true;

            foreach (var engine in _engines)
            {
                engine.Dispose();
            }
            _engines.Clear();
        }

        #endregion
    }

    /// <summary>
    /// 升级汇总信息
    /// </summary>
    public class UpgradeSummary
    {
        /// <summary>总设备数</summary>
        public int Total { get; set; }

        /// <summary>成功设备数</summary>
        public int Success { get; set; }

        /// <summary>失败设备数</summary>
        public int Failed { get; set; }

        /// <summary>已取消数</summary>
        public int Cancelled { get; set; }

        /// <summary>总耗时</summary>
        public TimeSpan TotalDuration { get; set; }
    }
}
