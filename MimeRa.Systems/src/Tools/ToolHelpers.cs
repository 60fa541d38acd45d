/*
 * Estimates how many megabytes the system's crash dump files would take once compressed. Files are
 * gathered from four places. The first is the full memory dump named by the CrashControl DumpFile
 * registry value, defaulting to %SystemRoot%\MEMORY.DMP. The others are *.dmp files in the
 * MinidumpDir directory, in the DUMPPATH setting's directory, and anywhere under
 * %SystemRoot%\LiveKernelReports. For each file, a compression ratio measured on its first 10 MB
 * is applied to its full length, and the results are summed.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MimeRa.Systems.Tools
{
    public class ToolHelpers : IToolHelpers
    {
        private readonly ILogger<ToolHelpers> logger;
        public ToolHelpers(ILogger<ToolHelpers> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns 0 when any step throws, because the total is assigned only after every file has
        /// been measured.
        /// </summary>
        public double GetDumpFilesSize()
        {
            double totalDumpSizeInMb = 0;

            try
            {
                List<string> dumpFiles = new List<string>();

                // The registry value is used when present, and the expanded default path
                // otherwise. The memory dump is added whatever its age.
                string memoryDumpPath = Util.GetRegValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\CrashControl", "DumpFile", Environment.ExpandEnvironmentVariables(@"%SystemRoot%\MEMORY.DMP"));
                if (File.Exists(memoryDumpPath)) dumpFiles.Add(memoryDumpPath);

                string minidumpDir = Util.GetRegValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\CrashControl", "MinidumpDir", Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Minidump"));
                // Only files created within the past year are kept. The descending order by
                // creation time does not change the sum.
                if (Directory.Exists(minidumpDir))
                    dumpFiles.AddRange(Directory.GetFiles(minidumpDir, "*.dmp").Select(f => new FileInfo(f)).Where(f => f.CreationTime > DateTime.Now.AddYears(-1)).OrderByDescending(f => f.CreationTime).Select(f => f.FullName));

                string customDumpPath = Util.GetStringConfigSetting("DUMPPATH");
                if (Directory.Exists(customDumpPath))
                    dumpFiles.AddRange(Directory.GetFiles(customDumpPath, "*.dmp").Select(f => new FileInfo(f)).Where(f => f.CreationTime > DateTime.Now.AddYears(-1)).OrderByDescending(f => f.CreationTime).Select(f => f.FullName));

                string liveKernelReportsPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\LiveKernelReports");
                if (Directory.Exists(liveKernelReportsPath))
                    dumpFiles.AddRange(Directory.GetFiles(liveKernelReportsPath, "*.dmp", SearchOption.AllDirectories).Select(f => new FileInfo(f)).Where(f => f.CreationTime > DateTime.Now.AddYears(-1)).OrderByDescending(f => f.CreationTime).Select(f => f.FullName));

                LoggerExtensions.LogInformation(logger, "Dump Files Count:" + dumpFiles.Count);

                long totalFilesSize = 0;
                long totalCompressedSize = 0;

                // Calculate total size and compressed size
                foreach (var dumpFile in dumpFiles)
                {
                    var dumpFileInfo = new FileInfo(dumpFile);
                    totalFilesSize += dumpFileInfo.Length;

                    double compressionRatio = EstimateFileCompressionRatio(dumpFile);
                    // Each file contributes its length times the sampled ratio. For example, a 100
                    // MB file whose first 10 MB deflate to 2.5 MB has ratio 0.25 and counts as 25
                    // MB.
                    totalCompressedSize += (long)(dumpFileInfo.Length * compressionRatio);
                }

                // Convert bytes to MB for readability
                totalDumpSizeInMb = totalCompressedSize / (1024.0 * 1024.0);
            }
            catch (Exception ex)
            {

                // Only the message is logged, and the method then returns 0.
                LoggerExtensions.LogError(logger, "Error calculating dump file sizes: " + ex.Message);
            }
            return totalDumpSizeInMb;
        }

        /// <summary>
        /// Compresses a sample taken from the start of the file in memory and returns compressed
        /// length divided by sample length, so values below 1 mean the data shrinks.
        /// </summary>
        private static double EstimateFileCompressionRatio(string filePath)
        {
            // Use a portion of the file to estimate compression ratio
            byte[] buffer = new byte[10 * 1024 * 1024]; // 10 MB buffer
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // A single read may return fewer bytes than the buffer holds. The ratio uses
                // bytesRead, so a file shorter than 10 MB is measured whole.
                int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                    return 1.0;

                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen is true so the MemoryStream survives disposal of the deflate
                    // stream. Disposing it flushes the final compressed block, which is why the
                    // length is read after this block ends.
                    using (var compressionStream = new System.IO.Compression.DeflateStream(memoryStream, System.IO.Compression.CompressionLevel.Optimal, true))
                    {
                        compressionStream.Write(buffer, 0, bytesRead);
                    }
                    return (double)memoryStream.Length / bytesRead;
                }
            }
        }

    }
}
