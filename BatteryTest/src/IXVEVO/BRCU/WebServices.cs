using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace IXVEVO.BRCU
{
    /// <summary>
    /// Asks the battery recall web service about each detected battery. Its address is the
    /// WebServiceUrl value of the recall settings key; the service answers a GET of
    /// ?ct=&lt;CT number&gt;&amp;sn=&lt;serial&gt; with the name of a RecallStateEnum value.
    /// </summary>
    public class WebServices
    {
        const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\MellaDor\HPBRCU";

        public bool GetBatteryStatus(ref SystemInfo sysInfo)
        {
            string Url = (string)Registry.GetValue(SettingsKey, "WebServiceUrl", null);
            try
            {
                if (Url == null)
                {
                    throw new WebException("No web service address is set.");
                }
                foreach (Battery Battery in new Battery[] { sysInfo.PrimaryBattery, sysInfo.SecondaryBattery })
                {
                    if (Battery.CTNumber == "No Battery Detected")
                    {
                        continue;
                    }
                    HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(Url + "?ct=" + Uri.EscapeDataString(Battery.CTNumber) + "&sn=" + Uri.EscapeDataString(Battery.SerialNumber));
                    Request.Timeout = 10000;
                    using (new ServerCertificateValidationScope(Request))
                    using (WebResponse Response = Request.GetResponse())
                    using (StreamReader Reader = new StreamReader(Response.GetResponseStream()))
                    {
                        Battery.RecallState = (RecallStateEnum)Enum.Parse(typeof(RecallStateEnum), Reader.ReadToEnd().Trim(), true);
                    }
                }
                sysInfo.WebxStatus = "OK";
                return true;
            }
            catch (WebException)
            {
                sysInfo.WebxStatus = "Web service is not available , please check back later";
                return false;
            }
        }
    }
}
