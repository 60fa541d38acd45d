/*
 * Exposes three paths: the archive path comes from Archive.FilePath, and the log and report paths
 * are read from the config settings "LOG" and "HTML".
 */
using MimeRa.Systems;

namespace MimeRa.Systems.Utils
{
    public static class FileLocations
    {
        public static string ArchiveFilePath
        {
            get { return Archive.FilePath; }
        }
        public static string LogFilePath
        {
            get { return Util.GetStringConfigSetting("LOG"); }
        }
        public static string ReportFilePath
        {
            get { return Util.GetStringConfigSetting("HTML"); }
        }
    }
}
