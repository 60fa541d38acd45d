namespace MimeRa.Systems.Utils
{
    /// <summary>
    /// Describes one file to add to a batch archive; BatchId selects which zip session receives it.
    /// </summary>
    public class ZipTask
    {
        public string BatchId { get; set; }               // 用來分類資料夾或 zip 檔名
        public string FilePath { get; set; } = string.Empty;        // 要加入 zip 的檔案路徑
        public string FolderInZip { get; set; } = string.Empty;     // 要放在 zip 中的子目錄名稱
        public string ZipFilePath { get; set; } = string.Empty;     // 目標 zip 檔案完整路徑
    }
} 
