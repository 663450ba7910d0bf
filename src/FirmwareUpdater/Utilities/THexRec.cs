namespace FirmwareUpdater.Utilities
{
    /// <summary>
    /// 固件文件中的一个 512 字节数据块
    /// </summary>
    public class THexRec
    {
        /// <summary>块序号（写入时的扇区块索引）</summary>
        public int Index;

        /// <summary>块数据</summary>
        public byte[] buf;
    }
}
