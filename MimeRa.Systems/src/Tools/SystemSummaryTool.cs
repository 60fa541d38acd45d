/*
 * Builds a text report of the machine's identity, firmware, memory, boot and Secure Boot state
 * from WMI, the registry, PowerShell and systeminfo.exe. Run first sets isHPSystem from a vendor
 * check, and the vendor-specific steps (feature byte, build ID, warranty, BIOS credentials, serial
 * links) either run or fall back to fixed text on that flag. Most queries sit in their own empty
 * catch, so a failing one just drops its line. A few queries are unguarded, and their exceptions
 * leave Run through its rethrowing catch. Run returns toolResult with the accumulated Log text and
 * the subheadings recorded along the way.
 */
using MimeRa.Systems.Abstraction;
using Microsoft.Extensions.Logging;
using MimeRa.Systems.Common;
using MimeRa.Systems.Constant;
using System.Collections.Generic;
using System.Management;
using System.Text;
using Microsoft.Win32;
using MimeRa.Systems.Utils;

namespace MimeRa.Systems.Tools
{
    public class SystemSummaryTool : BaseTool, ISystemSummaryTool
    {
        private readonly ILogger<SystemSummaryTool> _logger;
        public string BatchId { get; set; }
        /// <summary>
        /// Used only by GetHPWarrantyInfo, which calls GetCMSLInstallCall before the warranty
        /// query.
        /// </summary>
        private readonly IMSPowershellTool msPowershellTool;

        /// <summary>
        /// Set by Run from the vendor check, so HP-only WMI queries and warranty lookups run only on
        /// an HP computer.
        /// </summary>
        public bool isHPSystem = true;
        public SystemSummaryTool(IToolResult toolResult, ILogger<SystemSummaryTool> logger, IMSPowershellTool msPowershellTool) : base("SYSTEM", toolResult) {
            this._logger = logger;
            this.msPowershellTool = msPowershellTool;

        }

        /// <summary>
        /// Gives callers the systeminfo.exe section without the rest of Run. Like Run, it calls
        /// AddSubheading each time it runs.
        /// </summary>
        public string GetSystemInfoData()
        {
            return GetSystemInfo();
        }
        public override IToolResult Run()
        {
            DateTime wmiStartupTime;
            TimeSpan totalUptime;
            string totalMem, usableMem;
            string sFeatureByte, swBuildNo;
            string SNTracking;
            string hpSaRepository;
            string hpPartsurfer;

            try
            {
                // Log is passed in, so any text the check writes appears at the top of the report,
                // before the identity lines.
                isHPSystem = Util.IsHPComputerNew(Log);

                try
                {

                    // Each identity line has its own try with an empty catch. A failing query
                    // drops only that line, and the next query still runs.
                    Log.WriteLine(string.Format("Product Name        = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT Name FROM Win32_ComputerSystemProduct")));

                }
                catch { }


                try
                {

                    Log.WriteLine(string.Format("Serial Number       = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct")));
                }
                catch { }


                try
                {

                    Log.WriteLine(string.Format("System SKU          = {0}", Util.QueryWMISingleValue("root\\WMI", "SELECT SystemSKU FROM ms_SystemInformation")));
                }
                catch { }

                try
                {

                    Log.WriteLine(string.Format("System Id           = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT Product FROM Win32_BaseBoard")));
                }
                catch { }

                try
                {

                    Log.WriteLine(string.Format("System Version      = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT Version FROM Win32_BaseBoard")));
                }
                catch { }

                try
                {

                    Log.WriteLine(string.Format("Board S/N           = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT SerialNumber FROM Win32_BaseBoard")));
                }
                catch { }

                try
                {


                    Log.WriteLine(string.Format("BIOS Vendor         = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT Manufacturer FROM Win32_BIOS")));
                }
                catch { }

                try
                {

                    Log.WriteLine(string.Format("BIOS Version        = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT SMBIOSBIOSVersion FROM Win32_BIOS")));
                }
                catch { }

                try
                {
                    // The first eight characters of the CIM datetime are yyyyMMdd, and they are
                    // printed reordered as MM/dd/yyyy. A null or shorter value throws, and the
                    // line is left out.
                    string s = Util.QueryWMISingleValue("root\\CIMV2", "SELECT ReleaseDate FROM Win32_BIOS");
                    Log.WriteLine(string.Format("BIOS Release Date   = {1}/{2}/{0}", s.Substring(0, 4), s.Substring(4, 2), s.Substring(6, 2)));
                }
                catch { }
                try
                {

                    Log.WriteLine(string.Format("UUID                = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct")));
                }
                catch { }

                try
                {

                    Log.WriteLine(string.Format("Chassis Type        = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT ChassisTypes FROM Win32_SystemEnclosure")));
                }
                catch { }

                try
                {
                    // The overload returns text that already ends in a line break. When the value
                    // is missing, the overload logs the exception and returns an empty string, so
                    // nothing follows the equals sign.
                    Log.WriteLine(string.Format("SystemVersion       = {0}", CollectHPComputerKeys("SystemVersion")));
                }
                catch { }

                try
                {

                    // ManagementDateTimeConverter gives local time, which matches DateTime.Now. An
                    // uptime of 1 day and 2:03:04 prints as "1 days, 2 hours, 3 minutes, 4
                    // seconds".
                    wmiStartupTime = ManagementDateTimeConverter.ToDateTime(Util.QueryWMISingleValue("root\\CIMV2", "SELECT LastBootUpTime FROM Win32_OperatingSystem"));
                    totalUptime = (DateTime.Now - wmiStartupTime);
                    Log.WriteLine(string.Format("System Up Time      = {0}", string.Format("{0} days, {1} hours, {2} minutes, {3} seconds", totalUptime.Days, totalUptime.Hours, totalUptime.Minutes, totalUptime.Seconds)));
                }
                catch { }
                // The capacities of all memory modules are added up; a failing module query is
                // written to Log. The usable memory query is not guarded, so a failure there ends
                // the whole Run and the catch rethrows it to the caller.
                totalMem = Util.QueryWMITable_GenerateKey(Log, "root\\CIMV2", "SELECT Capacity FROM Win32_PhysicalMemory").Values.Sum(module => Convert.ToDouble(module["Capacity"])).ToString();
                usableMem = Util.QueryWMISingleValue("root\\CIMV2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                // Bytes are scaled to GiB; 17179869184 bytes become "16". The installed capacity
                // comes first and the usable memory in the parentheses.
                totalMem = (Convert.ToDouble(totalMem) / 1024 / 1024 / 1024).ToString("0.##");
                usableMem = (Convert.ToDouble(usableMem) / 1024 / 1024 / 1024).ToString("0.##");
                Log.WriteLine(string.Format("Total Memory        = {0} GB ({1} GB usable)", totalMem, usableMem));

                // These texts are printed whenever a query below fails, even on a system where
                // isHPSystem is true.
                sFeatureByte = "None (non-HP device)";
                swBuildNo = "Unable to determine on this non-HP device";
                if (isHPSystem)
                {
                    try
                    {
                        // The LIKE pattern matches any BIOS string setting whose name contains
                        // Feature Byte.
                        sFeatureByte = Util.QueryWMISingleValue("root\\HP\\InstrumentedBIOS", "SELECT Value FROM HPBIOS_BIOSString WHERE Name LIKE '%Feature Byte%'");
                    }
                    catch { }
                    try
                    {
                        // The build number is the text between the first and second '#'. For
                        // example, an OEM string "BUILDID#ABC#x" yields "ABC". With no second
                        // segment, ElementAt throws and the default text stays.
                        List<string> list = new List<string>(Util.QueryWMISingleArrayValue("root\\CIMV2", "SELECT OemStringArray FROM Win32_ComputerSystem"));
                        if (list.Where((x) => x.StartsWith("BUILDID")).Count() > 0)
                        {
                            swBuildNo = list.Where((x) => x.StartsWith("BUILDID")).FirstOrDefault().Split('#').ElementAt(1);
                        }
                        else
                        {
                            // Sometimes the space delimiter is providing weard question marks so trying to build exact text
                            StringBuilder stringBuilder = new StringBuilder();
                            // Fallback for an ID split across OEM strings. The non-empty strings
                            // are joined, split on ';', and the first piece starting with BUILDID
                            // is taken. For example, "X;BUILD" and "ID#12;Y" join to
                            // "X;BUILDID#12;Y", which gives "12". If no piece matches,
                            // FirstOrDefault is null and the call throws into the empty catch.
                            foreach (var info in list)
                            {
                                if (info.Length > 0)
                                {
                                    stringBuilder.Append(info);
                                }
                            }

                            swBuildNo = stringBuilder.ToString().Split(new string[] { $";" }, StringSplitOptions.RemoveEmptyEntries).Where((x) => x.StartsWith("BUILDID")).FirstOrDefault().Split('#').ElementAt(1);
                        }

                    }
                    catch { }

                    // Called before the Feature Byte and SW Build Number lines are written, so its
                    // output appears in Log ahead of them and ahead of the UEFI CA section.
                    GetHPWarrantyInfo();
                }

                // Runs on every system, whatever isHPSystem says.
                GetUEFICA2011Check(Log);
                Log.WriteLine(string.Format("Feature Byte        = {0}", sFeatureByte));

                Log.WriteLine(string.Format("SW Build Number     = {0}", swBuildNo));
                try
                {
                    // On a vendor system without the BIOS WMI classes, GetBIOSCredentialSet throws
                    // and this line is left out entirely.
                    string bioscredset = GetBIOSCredentialSet();
                    Log.WriteLine(string.Format("Bios Credential Set = {0}", bioscredset));
                }
                catch { }
                // GetPostTime handles its own failures and returns "not found".
                Log.WriteLine(string.Format("Last BIOS Boot Time = {0}", GetPostTime()));

                // The serial number is queried again here outside any inner try. On a vendor
                // system a failing query ends Run with an exception, and neither link is written.
                SNTracking = isHPSystem ? string.Format("http://tracking.example/tracking/dosearch.asp?SerialNumber={0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct")) : "Link not available for non-HP devices";
                Log.WriteLine(string.Format("SN Tracking         = {0}", SNTracking));

                hpSaRepository = "https://snrepository.example/wwsnr/webui/UI/Config_search/ConfigSearch.aspx";
                Log.WriteLine(string.Format("SN Repository       = {0}", hpSaRepository));
                Log.WriteLine("Note: SN tracking and SN Repository are for HP internal use only");

                hpPartsurfer = isHPSystem ? string.Format("https://partsurfer.hp.com/partsurfer?searchtext={0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct")) : "Link not available for non-HP devices";
                Log.WriteLine(string.Format("Part Surfer         = {0}", hpPartsurfer));
                Log.WriteLine("Note: Chassis Type is defined in this Specification:  https://www.dmtf.org/sites/default/files/standards/documents/DSP0134_3.5.0.pdf");
                Log.WriteLine("Note: Chassis Type is defined in this document:  https://docs.microsoft.com/en-us/windows/win32/cimwin32prov/win32-systemenclosure");
                Log.WriteLine("Note: HP follows the spec above, and it is more complete than the Microsoft document as it has some of the newer chassis types listed.");
                Log.WriteLine();

                GetSystemInfoFromRegistery(Log);

                // GetSystemInfo records its subheading during this call, so it follows the
                // warranty subheading when one was added.
                Log.WriteLine(GetSystemInfo());
                Log.WriteLine("[System BIOS]");
                // Dumps the whole BIOS registry key, whereas the SystemVersion line earlier read
                // only one value from it.
                Log.WriteLine(CollectHPComputerKeys());

                toolResult.Result = Log.ToString();
                // subHeaders holds what the AddSubheading calls made during Run recorded.
                toolResult.SubHeaders = subHeaders;
                return toolResult;


            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Builds its section in a fresh writer. If systeminfo.exe throws, the error goes to the
        /// logger and only the heading is returned.
        /// </summary>
        private string GetSystemInfo()
        {
            StringWriter tw = new StringWriter();
            AddSubheading("[Details from System Info]");
            tw.WriteLine("[Details from System Info]");
            try
            {
                Util.ExecuteProcess("systeminfo.exe", tw);
            }
            catch (Exception e1)
            {
                _logger.LogError(e1, @"");
            }

            return tw.ToString();

        }

        /// <summary>
        /// Takes Capacity through QueryWMISingleValue rather than summing the modules as Run does.
        /// The scaling is the same, giving text like "16 GB (15.7 GB usable)".
        /// </summary>
        private string GetTotalMemory()
        {
            try
            {
                string totalMem, usableMem;

                totalMem = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Capacity FROM Win32_PhysicalMemory");
                usableMem = Util.QueryWMISingleValue("root\\CIMV2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");

                totalMem = (Convert.ToDouble(totalMem) / 1024 / 1024 / 1024).ToString("0.##");
                usableMem = (Convert.ToDouble(usableMem) / 1024 / 1024 / 1024).ToString("0.##");
                return string.Format("{0} GB ({1} GB usable)", totalMem, usableMem);
            }
            catch (Exception ) { 
                throw;
            }
        }

        /// <summary>
        /// FwPostTIME is divided by 1000 and shown in seconds, so 5300 becomes "5.3 seconds". A
        /// missing key throws a null reference and a non-int value fails the cast, and both land in
        /// the empty catch.
        /// </summary>
        private string GetPostTime()
        {
            string bTime = "not found";
            try
            {
                Object value = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power").GetValue("FwPostTIME");
                if (value != null)
                {
                    bTime = ((int)value / 1000.0).ToString() + " seconds";
                }
            }
            catch
            {

            }
            return bTime;
        }

        /// <summary>
        /// Checks two BIOS WMI classes in turn. A non-empty value for the local access key setting
        /// gives the first result. Otherwise a Setup Password value of exactly "1" gives
        /// "Password", and anything else gives "None".
        /// </summary>
        private string GetBIOSCredentialSet()
        {
            if (!isHPSystem) return "None (non-HP device)";
            var objSearcher = new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HPBIOS_BIOSString");
            string adminMode = String.Empty; // 0 for not set, something for yes
            foreach (ManagementObject raw in objSearcher.Get())
            {
                if (raw["Name"].ToString() == "Enhanced BIOS authentication Mode Local Access Key 1")
                {
                    if (raw["Value"] != null)
                    {
                        adminMode = raw["Value"].ToString();
                    }
                    raw.Dispose();
                    objSearcher.Dispose();
                }
            }
            // Only an empty string, which means the setting was not found or its Value was null,
            // falls through to the password check.
            if (adminMode != String.Empty) { return "SureAdmin"; }

            // If we couldn't find SureAdmin, look for the password setting

            objSearcher = new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HPBIOS_BIOSPassword");
            adminMode = String.Empty; // 0 for not set, something for yes
            foreach (ManagementObject raw in objSearcher.Get())
            {
                if (raw["Name"].ToString() == "Setup Password")
                {
                    if (raw["Value"] != null)
                    {
                        adminMode = raw["Value"].ToString();
                    }
                    raw.Dispose();
                    objSearcher.Dispose();
                }
            }
            // Any value other than the exact string "1", including a missing entry, returns
            // "None".
            if (adminMode == "1") { return "Password"; }
            return "None";
        }


        /// <summary>
        /// Writes each value under the SystemInformation key as a "name - value" line, with the
        /// name padded to 35 characters and the value to 150. Multi-string values produce one line
        /// per element under the same name.
        /// </summary>
        private void GetSystemInfoFromRegistery(StringWriter sw)
        {
            sw.WriteLine();
            sw.WriteLine("SystemInformation from the Registery");
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SystemInformation");
                foreach (string keyName in rk.GetValueNames())
                {
                    string value = rk.GetValue(keyName).ToString();
                    // A REG_MULTI_SZ value comes back as string[], whose ToString is the type
                    // name, and that is the text this test compares against.
                    if (value != "System.String[]")
                    {
                        sw.WriteLine(string.Format("{0,-35} - {1,-150}", keyName, value));

                    }
                    else
                    {
                        string[] strSplit = (string[])rk.GetValue(keyName);
                        foreach (var item in strSplit)
                        {
                            sw.WriteLine(string.Format("{0,-35} - {1,-150}", keyName, item));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors go to Log whatever writer was passed. Run passes Log, so they appear in
                // the same place as the lines.
                Log.WriteLine("Error in getting SystemInformation from Registery");
                Log.WriteLine("Error:" + e.Message);
            }
            sw.WriteLine();
        }

        /// <summary>
        /// Two nested tries. If GetCMSLInstallCall fails, the query is skipped and the logger gets
        /// the install output gathered so far. If the query fails, only that exception is logged.
        /// The PowerShell output is appended to Log.
        /// </summary>
        private void GetHPWarrantyInfo()
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                msPowershellTool.GetCMSLInstallCall(true, stringWriter);
                try
                {
                    AddSubheading("[HP Warranty Info]");
                    tw.WriteLine();
                    tw.WriteLine("[HP Warranty Info]");
                    TextWriter t = new StringWriter();
                    String sCmd = "Get-HPWarrantyInfo";
                    Util.ExecuteProcess(MSPowershellHelper.PowershellPath(), sCmd, t, true);
                    Log.WriteLine(t.ToString()); 
                    t.Close();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Got Error to Get HP Warranty Info");
                }
            }
            catch (Exception e1)
            {
                _logger.LogError(e1, "Got Error to Get HP Warranty Info" + stringWriter.ToString());
            }
        }



        private void GetUEFICA2011Check(StringWriter sw)
        {

            sw.WriteLine();
            sw.WriteLine("------------");
            sw.WriteLine("UEFI CA ");
            sw.WriteLine("------------");
            try
            {
                // Get-SecureBootUEFI db returns the Secure Boot signature database. Its bytes are
                // read as ASCII so that -match can find the CA name as plain text.
                string sCmd = "[System.Text.Encoding]::ASCII.GetString((Get-SecureBootUEFI db).bytes) -match 'Microsoft Corporation UEFI CA 2011'";
                List<string> values = new List<string>();
                values.Add(sCmd);
                StringWriter t = new StringWriter();
                // PowerShell runs in the tool folder and prints True when the db holds the CA; a
                // PowerShell failure is reported as disabled.
                Directory.CreateDirectory(toolPath);
                bool bSuccess = Util.ExecuteProcessPsNew(MSPowershellHelper.PowershellPath(), toolPath, values, t, true) && t.ToString().Contains("True");
                if (bSuccess)
                {

                    sw.WriteLine("Microsoft 3rd Party UEFI CA is enabled");
                    sw.WriteLine("Third party boot loaders and add-in cards with option ROMs signed by Microsoft can be used.");
                }
                else
                {
                    sw.WriteLine("Microsoft 3rd Party UEFI CA is disabled");
                    sw.WriteLine("Third party boot loaders and option ROMs signed by Microsoft can not used.");
                }
                sw.WriteLine();
            }
            catch (Exception e)
            {
                // An exception here is only logged, so the report keeps the heading but gets no
                // enabled or disabled line.
                _logger.LogError(e, "Get Error to get GetUEFICA2011Check");
            }
        }

        /// <summary>
        /// Dumps the BIOS registry key through TraverseRegTree with a value of 4. A missing key or
        /// an exception is reported in the returned text rather than thrown.
        /// </summary>
        private string CollectHPComputerKeys()
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                string strKey = @"HARDWARE\DESCRIPTION\System\BIOS";
                using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(strKey);
                if (registryKey != null)
                {
                    Util.TraverseRegTree(stringWriter, registryKey, 4);
                }
                else
                {
                    stringWriter.WriteLine("HKLM\\BIOS Keys not found");
                }
            }
            catch (Exception e)
            {
                stringWriter.WriteLine(e.Message);
            }
            return stringWriter.ToString();
        }
        /// <summary>
        /// Unlike the parameterless overload, this one sends errors to the console and the logger
        /// rather than into the returned text, so the caller gets an empty string. A missing value
        /// makes GetValue return null, and the ToString call throws into that catch.
        /// </summary>
        private string CollectHPComputerKeys(string strKey)
        {
            StringWriter stringWriter = new StringWriter();
            try
            {
                string registryKeyString = @"HARDWARE\DESCRIPTION\System\BIOS";
                using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryKeyString);
                if (registryKey != null)
                {
                    string sRetValue = registryKey.GetValue(strKey).ToString();
                    stringWriter.WriteLine(sRetValue);
                }
                else
                {
                    stringWriter.WriteLine(" Key(" + strKey + ") not found");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                _logger.LogError(e, "");
            }
            return stringWriter.ToString();
        }


        /// <summary>
        /// Pairs each identity label with its WMI scope and query, covering the labels Run writes
        /// first except BIOS Release Date. System SKU takes its query from WMIQuery.SystemSKU.
        /// </summary>
        private static List<ToolPropertyQueryDto> GetPropertys()
        {
            try
            {
                return new List<ToolPropertyQueryDto>
            {
                new ToolPropertyQueryDto{ Description = "Product Name" ,Scope = "root\\CIMV2",Query="SELECT Name FROM Win32_ComputerSystemProduct"},
                new ToolPropertyQueryDto{ Description = "Serial Number" ,Scope = "root\\CIMV2",Query="SELECT Name FROM Win32_ComputerSystemProduct"},
                new ToolPropertyQueryDto{ Description = "System SKU"    ,Scope = "root\\WMI",Query=WMIQuery.SystemSKU},
                new ToolPropertyQueryDto{ Description = "System Id"     ,Scope = "root\\CIMV2",Query="SELECT Product FROM Win32_BaseBoard"},
                new ToolPropertyQueryDto{ Description = "System Version",Scope = "root\\CIMV2",Query="SELECT Version FROM Win32_BaseBoard"},
                new ToolPropertyQueryDto{ Description = "Board S/N"     ,Scope = "root\\CIMV2",Query="SELECT SerialNumber FROM Win32_BaseBoard"},
                new ToolPropertyQueryDto{ Description = "BIOS Vendor"   ,Scope = "root\\CIMV2",Query="SELECT Manufacturer FROM Win32_BIOS"},
                new ToolPropertyQueryDto{ Description = "BIOS Version"  ,Scope = "root\\CIMV2",Query="SELECT SMBIOSBIOSVersion FROM Win32_BIOS"},
                
                new ToolPropertyQueryDto{ Description = "UUID"          ,Scope = "root\\CIMV2",Query="SELECT UUID FROM Win32_ComputerSystemProduct"},
                new ToolPropertyQueryDto{ Description = "Chassis Type"  ,Scope = "root\\CIMV2",Query="SELECT ChassisTypes FROM Win32_SystemEnclosure"}
            };
        }
        catch (Exception){ 
                throw;
            }
        }
    }
}
