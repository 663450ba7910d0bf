/*
 * Lists the upgrade steps in run order. UpgradeEngine compares values against WriteSector to
 * compute progress, so the order matters. Stopped comes after all real steps.
 */
namespace FirmwareUpdater.Models
{
    /// <summary>
    /// 升级步骤（按执行顺序）
    /// </summary>
    public enum UpgradeStep
    {
        GetVersion,
        LoadFirmware,
        EnterUpdateMode,
        ResetDevice,
        ConnectTcp,
        TestConnection,
        CheckPcb,
        EraseSectors,
        WriteSector,
        VerifyCrc,
        RunApplication,
        /// <summary>已被 Stop() 停止</summary>
        Stopped
    }
}
