/*
 * A command-line tool that reads the versions of, or upgrades, one device given by IPv4 address,
 * or every device in a list file. It checks the arguments and builds the device list. It then
 * sends step events and Ctrl+C through an UpgradeServiceFacade and runs the single or batch
 * operation. For a list it writes results back through TTextHelper. The exit code is 0 on full
 * success, 1 on failure and 2 on wrong arguments.
 */
using FirmwareUpdater.Core;
using FirmwareUpdater.Models;
using FirmwareUpdater.Services;

using STMTCPClient.Language;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TFTPClientApp
{
    /// <summary>
    /// 命令行入口：
    ///   version &lt;设备列表.txt | IP&gt;
    ///   upgrade &lt;设备列表.txt&gt; &lt;固件文件夹&gt;
    ///   upgrade &lt;IP&gt; &lt;固件文件&gt;
    /// 全部设备成功时退出码为 0。
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Main is synchronous, so it blocks until RunAsync ends.
            return RunAsync(args).GetAwaiter().GetResult();
        }

        private static async Task<int> RunAsync(string[] args)
        {
            var lang = LanguageHelper.SysLang;
            // upgrade needs exactly three arguments and version exactly two.
            bool upgrade = args.Length == 3 && args[0] == "upgrade";
            if (!upgrade && !(args.Length == 2 && args[0] == "version"))
            {
                Console.WriteLine(lang.Usage);
                return 2;
            }

            // 单台设备（IP）或设备列表文件；保存方法会清空 Lists，所以先复制一份
            var text = new TTextHelper();
            var devices = new List<DeviceInfo>();
            // An argument that parses as IPv4 names one device; anything else is treated as a list
            // file path.
            bool single = TTextHelper.IsValidIPv4(args[1]);
            if (single)
            {
                // Apart from the IP, the device keeps the DeviceInfo defaults, such as its port.
                devices.Add(new DeviceInfo { IPAddress = args[1] });
            }
            else if (text.OpenTxtFile(args[1], out string err))
            {
                devices.AddRange(text.Lists);
            }
            else
            {
                Console.WriteLine(err);
                return 1;
            }

            // 固件路径取绝对路径：FirmwareParser 用 "\\" 拼接文件名，Mono 只对绝对路径做映射
            string path = upgrade ? Path.GetFullPath(args[2]) : "";

            using (var facade = new UpgradeServiceFacade())
            {
                bool allSuccess = false;
                // Each step prints IP, step name, result, progress and detail. The sender is cast
                // to UpgradeEngine to reach the device.
                facade.OnDeviceStepCompleted += (s, e) => Console.WriteLine("{0} {1} {2} {3}% {4}",
                    ((UpgradeEngine)s).State.Device.IPAddress, e.CmdStep, e.IsSuccess ? lang.Msg_Success : lang.Msg_Fail, e.ProgressPercent, e.Detail);
                facade.OnBatchCompleted += (s, e) =>
                {
                    // allSuccess is set only here, so it stays false if the batch event is not
                    // raised.
                    allSuccess = e.AllSuccess;
                    Console.WriteLine(lang.Msg_Summary, e.Total, e.Success, e.Failed, e.Cancelled);
                };
                Console.CancelKeyPress += (s, e) =>
                {
                    // Setting Cancel keeps the process alive, so StopAll can end the engines and
                    // the results can still be saved and counted.
                    e.Cancel = true;
                    facade.StopAll();
                };

                if (single)
                {
                    bool ok = upgrade ? await facade.StartSingleUpgradeAsync(devices[0], path)
                        : await facade.GetDeviceVersionAsync(devices[0]);
                    // The single-device path uses the returned result, not allSuccess.
                    return ok ? 0 : 1;
                }

                if (upgrade)
                {
                    await facade.StartBatchUpgradeAsync(devices, path);
                    // Results are saved for each device only after the whole batch has finished.
                    foreach (var device in devices)
                        text.SaveBackTxtFile(device);
                }
                else
                {
                    await facade.StartBatchGetVerAsync(devices);
                    // Only devices that reported a serial number are saved.
                    foreach (var device in devices.Where(d => !string.IsNullOrEmpty(d.Firmware.DeviceSerialNumber)))
                        text.SaveSerialTxtFile(device);
                }
                return allSuccess ? 0 : 1;
            }
        }
    }
}
