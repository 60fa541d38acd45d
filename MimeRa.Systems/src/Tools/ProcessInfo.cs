/*
 * Holds one process's name, memory usage and a count, filled either through the settable
 * properties or the three-argument constructor.
 */
namespace MimeRa.Systems.Tools
{
    public class ProcessInfo
    {
        /// <summary>
        /// The null! initializer leaves ProcessName null until a value is assigned.
        /// </summary>
        public string ProcessName { get; set; } = null!;
        public double MemoryUsage { get; set; }

        public int PCount { get; set; }
        public ProcessInfo() { }

        public ProcessInfo(string sProcessName, double dMemUsage, int iPCount)
        {
            ProcessName = sProcessName;
            MemoryUsage = dMemUsage;
            PCount = iPCount;
        }
    }
}
