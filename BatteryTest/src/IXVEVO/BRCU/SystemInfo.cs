using System;
using System.Xml;

namespace IXVEVO.BRCU
{
    public enum RecallStateEnum
    {
        Unknown,
        NoRecall,
        Recall,
        Recalled,
        NotAvailable,
    }

    /// <summary>
    /// The batteries a recall check asks about. The battery data comes from the reader given at
    /// construction, which returns a battery's information XML by index, or null when the slot is
    /// empty.
    /// </summary>
    public class SystemInfo
    {
        private readonly Func<byte, string> ReadBatteryInfo;

        public SystemInfo(Func<byte, string> readBatteryInfo)
        {
            ReadBatteryInfo = readBatteryInfo;
            PrimaryBattery = new Battery("No Battery Detected", "Not Detected");
            SecondaryBattery = new Battery("No Battery Detected", "Not Detected");
        }

        public Battery PrimaryBattery { get; set; }
        public Battery SecondaryBattery { get; set; }
        public int NumDetectedBatteries { get; set; }
        public string WebxStatus { get; set; }

        public void ReadSystemInfo()
        {
            NumDetectedBatteries = 0;
            Battery[] Slots = new Battery[] { PrimaryBattery, SecondaryBattery };
            for (byte i = 0; i < Slots.Length; i++)
            {
                string Xml = ReadBatteryInfo(i);
                if (Xml == null)
                {
                    continue;
                }
                XmlDocument Info = new XmlDocument();
                Info.LoadXml(Xml);
                Slots[i].CTNumber = Info.GetElementsByTagName("CTLabel")[0].InnerText;
                Slots[i].SerialNumber = Info.GetElementsByTagName("SerialNumber")[0].InnerText;
                NumDetectedBatteries++;
            }
        }
    }
}
