/*
 * Drives a diagnostics collection run against a local HTTP API. It builds a fixed catalogue of
 * tools, filters it by the COLLECTION_TYPE, NONE and SILENT config settings and by command-line
 * arguments, then calls one GET endpoint per enabled tool with at most two requests in flight,
 * printing each result and a running progress count. Other methods post the advanced settings and
 * the save-result request, make a batch id from the local time, and check free drive space. Fields
 * carry state between calls: isSpecificOptions is set during tool selection and read by
 * SaveAdvanceSetting, and toolStatus and totalTools are filled by RunTools and read by the
 * progress printer.
 */
using MimeRa.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MimeRa.Utils
{
    /// <summary>
    /// Each method opens and disposes its own HttpClient against baseAddress. RunTools shares one
    /// client across all of its parallel tool requests.
    /// </summary>
    public class ToolServices
    {
        public Uri baseAddress;
        /// <summary>
        /// Set only on the argument-driven path of GetEnabledTools, when no COLLECTION_TYPE is
        /// recognised. SaveAdvanceSetting reads it, so tool selection must run before that call for
        /// "Specific Options" to be reported.
        /// </summary>
        bool isSpecificOptions = false;
        /// <summary>
        /// The denominator of the progress line. RunTools sets it before any request starts, so
        /// every progress message uses the final count.
        /// </summary>
        int totalTools;
        /// <summary>
        /// Maps tool name to completed flag. It is locked on every access because GetToolResult
        /// continuations update it concurrently. Nothing in this class removes entries, so a name
        /// added twice on one instance makes Dictionary.Add throw.
        /// </summary>
        Dictionary<string,bool> toolStatus = new Dictionary<string,bool>();
        /// <summary>
        /// Only the port varies. The host is always localhost over plain HTTP.
        /// </summary>
        public ToolServices(int apiRuningPortNo)
        {
           baseAddress = new Uri($"http://localhost:{apiRuningPortNo}/");
        }

        /// <summary>
        /// Selects the tools from args, then issues one request per tool through the shared client.
        /// It returns only when every request has finished, whether it succeeded or failed.
        /// </summary>
        public async Task RunTools(string batchId, string[] args)
        {
            try
            {
                int maxParallelExecution = 2;
                // Caps in-flight tool requests at two. GetToolResult releases a slot in its
                // finally block, which lets the loop below start the next tool.
                var semaphore = new SemaphoreSlim(maxParallelExecution);
                var enabledTools = GetSelectedTools(args);
                
                // Set before any request starts so UpdateToolStatus divides by the full count. For
                // example, with 5 tools it prints "1/5" after the first completion.
                totalTools = enabledTools.Count;

                using (var client = new HttpClient())
                {
                    // Tool endpoints can run far longer than HttpClient's default 100-second
                    // timeout. The 20-minute limit applies to each request.
                    client.Timeout = TimeSpan.FromMinutes(20);
                    client.BaseAddress = baseAddress;
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Every tool request carries the batch id as a custom header, so the server
                    // can group results from one run.
                    client.DefaultRequestHeaders.Add("batchId", batchId);

                    var tasks = new List<Task>();
                    foreach (var tool in enabledTools)
                    {
                        // Waits for a free slot before starting each tool. With four tools, the
                        // third starts only after one of the first two releases.
                        await semaphore.WaitAsync();
                        // The entry is added before the request starts so UpdateToolStatus finds
                        // the key. If the entry were missing, ContainsKey would skip the update
                        // and that tool would never count as done.
                        lock (toolStatus) { toolStatus.Add(tool.Name, false); }
                        var apiTask = GetToolResult(client, tool.Name, semaphore);
                        tasks.Add(apiTask);
                    }

                    // The client is disposed only after this completes, so it stays valid for
                    // every pending request.
                    await Task.WhenAll(tasks);   
                }
            }
            catch (Exception)
            {
                // Failures in selection or client setup reach the caller. Errors inside individual
                // tool requests are caught in GetToolResult instead.
                throw;
            }
        }

        /// <summary>
        /// Maps the configured collection type to a display name and posts it to the AdvanceSetting
        /// endpoint with the two license flags. Errors are printed to the console rather than
        /// thrown.
        /// </summary>
        public async Task SaveAdvanceSetting(string batchId, bool licenseChecked, bool licenseChinaChecked)
        {
            try
            {
                var collectionType = GetCollectionType();
                string collectionTypeName = string.Empty;

                // FullCollection, Recommended and FastAndLight map to fixed names. An unrecognised
                // setting falls to the default branch, which depends on the earlier tool
                // selection.
                switch (collectionType)
                {
                    case Priority.FullCollection:
                        collectionTypeName = "Full Collection";
                        break;
                    case Priority.Recommended:
                        collectionTypeName = "Recommended (default options)";
                        break;
                    case Priority.FastAndLight:
                        collectionTypeName = "Fast and Light";
                        break;
                    // With no recognised COLLECTION_TYPE, "Specific Options" is reported only if
                    // selection disabled at least one tool. Otherwise the run counted as a full
                    // collection.
                    default:
                        if (isSpecificOptions)
                        {
                            collectionTypeName = "Specific Options";
                        }
                        else
                        {
                            collectionTypeName = "Full Collection";
                        }
                        break;
                }

                    using (var client = new HttpClient())
                    {
                        client.BaseAddress = baseAddress;
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        // bool.ToString gives "True"/"False", so ToLower turns them into JSON
                        // literals. For example, licenseChecked true is written as
                        // "licenseChecked": true. The other fields are sent as empty strings.
                        HttpContent httpContent = new StringContent("{\"advanceSetting\": \"\", \"collectionType\": \"\", \"licenseChecked\":  "+ licenseChecked.ToString().ToLower() + " , \"licenseChinaChecked\":  "+ licenseChinaChecked.ToString().ToLower() +", \"CollectionType\": \"" + collectionTypeName + "\",\"userNotes\": \"\",\"problemDescription\": \"\",\"problemDateTimes\": \"\" }", Encoding.UTF8, "application/json");
                        //send the POST request to API
                        var response = await client.PostAsync("AdvanceSetting", httpContent);
                        // On success the body is read as a ToolResponseDto and its Result is
                        // printed. A null deserialisation prints an empty line.
                        if (response.IsSuccessStatusCode)
                        {
                            var responseResult = await response.Content.ReadAsStringAsync();
                            var result = JsonConvert.DeserializeObject<Models.ToolResponseDto>(responseResult);
                            Console.WriteLine(result?.Result);
                        }
                        else
                        {
                            Console.WriteLine("Internal server Error");
                        }
                    }
            }
            catch (Exception e)
            {
                // Any exception, including a refused connection, is printed here, and the caller
                // sees a completed task.
                Console.WriteLine("An error occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Posts an empty JSON object to SaveResult, tagged with the batch id header, and prints
        /// the server's Result text. Errors are printed, not thrown.
        /// </summary>
        public async Task SaveResult(string batchId)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = baseAddress;
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("batchId", batchId);
                    

                    // The body is "{}", not empty, so the request still carries an
                    // application/json content type.
                    HttpContent httpContent = new StringContent("{}", Encoding.UTF8, "application/json");
                    //send the POST request to API
                    var response = await client.PostAsync("SaveResult", httpContent);
                    if (response.IsSuccessStatusCode)
                    {
                        var responseResult = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<Models.ToolResponseDto>(responseResult);
                        Console.WriteLine(result?.Result);
                    }
                    else
                    {
                        Console.WriteLine("Internal server Error");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Posts to the same SaveResult endpoint with no body and no batch id header. It reports
        /// the outcome as a bool instead of throwing.
        /// </summary>
        public async Task<bool> SaveLog()
        {
            try
            {
              
                using (var http = new HttpClient())
                {
                    http.BaseAddress = baseAddress;

                    // The POST is waited on synchronously through Result. Only the body read after
                    // it is awaited.
                    var result = http.PostAsync("SaveResult", null).Result;

                    if (result.IsSuccessStatusCode)
                    {
                        var responseResult = await result.Content.ReadAsStringAsync();
                        var response = JsonConvert.DeserializeObject<Models.ToolResponseDto>(responseResult);
                        Console.WriteLine(response?.Result);
                        return true;
                    }
                    else
                    {
                        Console.WriteLine("Internal server Error");
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including a connection failure, becomes false with no console
                // message.
                return false;
            }
        }

        /// <summary>
        /// Asks the API for free space and for the size of the files to be collected. It returns
        /// false when free space is less than that size plus a 5 GB margin, on a non-success
        /// status, or on any exception.
        /// </summary>
        public async Task<bool> GetDriveFreeSpace()
        {
            try
            {     
                using (var http = new HttpClient())
                {
                    http.BaseAddress = baseAddress;
                   
                    var result = await http.GetAsync("AdvanceSetting/GetDriveFreeSpace");

                    if (result.IsSuccessStatusCode)
                    {
                        var responseResult = await result.Content.ReadAsStringAsync();
                        var response = JsonConvert.DeserializeObject<GetDriveFreeSpaceResponseDto>(responseResult);
                        if(response != null)
                        {
                            // Worked case: freeSpace 12.3 and zipFilesTotalSize 8.0 give a
                            // requirement of 13.0. Since 12.3 < 13.0, it prints "Required space:
                            // 13.00 GB, Available space: 12.30 GB" and returns false.
                            if((response.DriveFreeSpace ) < (response.DumpFilesSize + 5))
                            {
                                Console.WriteLine("Not enough free space to run Collection. Required space: {0} GB, Available space: {1} GB", (response.DumpFilesSize + 5).ToString("0.00"), response.DriveFreeSpace.ToString("0.00"));
                                return false;
                            }
                            else
                            {
                                return true;
                            }                            
                        }
                        // A success response whose body deserialises to null is treated as enough
                        // space.
                        return true;
                    }
                    else
                    {
                        Console.WriteLine("Internal server Error");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message ?? "");
                return false;
            }
        }

        /// <summary>
        /// Runs one tool by a GET to the endpoint named after it, prints its header and result, and
        /// marks it complete. The semaphore slot taken by RunTools is always returned in the
        /// finally block.
        /// </summary>
        public async Task GetToolResult(HttpClient client, string toolName, SemaphoreSlim semaphore)
        {
            try
            {
                // Only CollectLogFiles gets a query string, giving
                // "CollectLogFiles?collectionType=FULL". Every other tool's Name is used unchanged
                // as the relative path.
                string apiEndPoint = toolName == "CollectLogFiles" ? (toolName + "?collectionType=FULL") : toolName;
                var response = await client.GetAsync(apiEndPoint);

                if (response.IsSuccessStatusCode)
                {
                    var responseResult = await response.Content.ReadAsStringAsync();
                    // An empty success body is reported as "no result found" and still counts as
                    // completed below.
                    if (!string.IsNullOrEmpty(responseResult))
                    {
                        var result = JsonConvert.DeserializeObject<Models.ToolResponseDto>(responseResult);
                        Console.WriteLine("[{0}]", result?.Header.ToString());
                        Console.WriteLine();
                        Console.WriteLine(result?.Result);
                    }else
                    {
                        Console.WriteLine(toolName + " - no result found.");
                    }
                }
                else
                {
                    Console.WriteLine("Internal server Error. {0}", toolName);
                }
                // Reached after any HTTP response, including a server error, so such tools still
                // advance the progress count. Only an exception skips this, leaving the tool's
                // flag false.
                UpdateToolStatus(toolName, true);

            }
            catch (Exception e)
            {
                // Exceptions, such as a timeout after 20 minutes, are printed and not rethrown.
                // The other tools in the batch keep running.
                Console.WriteLine("Get Error to run {0}", toolName);
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Without this release, two failed or finished tools would leave no slots, and
                // RunTools would wait forever at WaitAsync.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Marks a known tool with the given status, then prints how many entries are true out of
        /// totalTools. Unknown names change nothing but still print progress.
        /// </summary>
        private void UpdateToolStatus(string toolName, bool status)
        {
            int completedTasks;
            lock (toolStatus)
            {
                if (toolStatus.ContainsKey(toolName))
                {
                    toolStatus[toolName] = status;
                }
                // The count is taken inside the lock so it matches the dictionary at the moment of
                // this update. Output order between concurrent tools can still interleave.
                completedTasks = toolStatus.Count(a => a.Value);
            }
            Console.WriteLine("Progress: {0}/{1} tools completed.", completedTasks, totalTools);
        }

        /// <summary>
        /// Builds an id from the current local time.
        /// </summary>
        public string GetBatchId()
        {
            // The 12-hour hh and the tt designator keep AM and PM apart. Colons and spaces are
            // removed, so 2:05 PM yields the suffix "_0205PM". The designator text follows the
            // current culture.
            return System.DateTime.Now.ToString("yyyy-MM-dd_hh:mm tt").Replace(":", "").Replace(" ", "");
        }

        /// <summary>
        /// Returns a new list on each call, so changes to Enabled during selection never carry over
        /// to later calls. Every entry lists Recommended; the FastAndLight subset and the
        /// IsSilientMode flag are what tell entries apart.
        /// </summary>
        public List<Tool> GetAllTools()
        {
            var tools = new List<Tool>
            {
                new Tool{Name = "Computer", CommandName = "SYSTEM", Description = "Computer", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight} },
                new Tool{Name = "CPUInformation", CommandName = "CPUInfo", Description = "CPU Information", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "OperatingSystem", CommandName = "OS", Description = "Operating System", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "ApplicationInformation", CommandName = "APPINFO", Description = "Application Information", IsSilientMode = true,Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "HPIA", CommandName = "HPIA", Description = "HP Image Assistant", IsSilientMode = true,Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "SupportHPSite", CommandName = "HPCOM", Description = "Support from HP Site", IsSilientMode = false, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "Device", CommandName = "DEVICE", Description = "Windows devices and drivers", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "ROIScan", CommandName = "ROIScan", Description = "Robust Office Inventory Scan", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "IntelOptane", CommandName = "OPTANE", Description = "Intel Optane Status", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "HPOSImageInfo", CommandName = "IMAGE", Description = "HP OS Image Information", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "Browser", CommandName = "BROWSER", Description = "Web Browser Information", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "MSInfo", CommandName = "MSINFO32", Description = "MSInfo Tool", IsSilientMode = false, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "Service", CommandName = "Services", Description = "Services Info", IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "Crashdump", CommandName = "CDB", Description = "Analyze crash dump files",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "MSPowershell", CommandName = "MSPowershell", Description = "Powershell Reports",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "MemoryInformation", CommandName = "Memory", Description = "Memory Information",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "EventLogParser", CommandName = "EVENTLOGS", Description = "Event Logs Significant Entries",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "MSQFEInstalled", CommandName = "QFE", Description = "MS QFEs Installed",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "AudioDevice", CommandName = "AUDIO", Description = "Audio Devices",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "StorageDevice", CommandName = "DISK", Description = "Storage Devices",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "SystemFileChecker", CommandName = "SFC", Description = "System File Checker",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "WindowsSystemAssessmentTool", CommandName = "WinSAT", Description = "Windows System Assessment Tool",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "DisplayPanelInfo", CommandName = "DISPLAY", Description = "Display Panel Info",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "Network", CommandName = "NETWORK", Description = "Network Settings",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "IntelAMT", CommandName = "IAMT", Description = "Intel AMT",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "HPSureStartLogs", CommandName = "SURESTART", Description = "HP Sure Start Logs",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "DockingStationDevices", CommandName = "DOCK", Description = "Docking Station Devices",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "UnifiedCommunications", CommandName = "UNICOMMS", Description = "Unified Communications",  IsSilientMode = false, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "SMBiosTable", CommandName = "SMBIOS", Description = "SMBIOS Table",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "SecurityInfo", CommandName = "Security", Description = "Security Info",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "PowerInfo", CommandName = "POWER", Description = "Power Info",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "BiosConfiguration", CommandName = "BCU", Description = "BIOS Configuration Utility",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "FanInfo", CommandName = "FAN", Description = "Fan Information",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "USBDetails", CommandName = "USB", Description = "Universal Serial Bus",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "Firmware", CommandName = "Firmware", Description = "Firmware Tables",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended}},
                new Tool{Name = "Time", CommandName = "TIME", Description = "Time Service",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}},
                new Tool{Name = "CollectLogFiles", CommandName = "LOGS", Description = "Collect Log Files",  IsSilientMode = true, Priority = new List<Priority>{Priority.Recommended, Priority.FastAndLight}}
            };
            return tools;
        }

        /// <summary>
        /// Selection always starts from a fresh catalogue, with every tool Enabled by default.
        /// </summary>
        public List<Tool> GetSelectedTools(string[] args)
        {
            var tools = GetAllTools();
            return GetEnabledTools(tools, args);
        }
        /// <summary>
        /// Reads COLLECTION_TYPE and upper-cases it, so "fast_and_light" and "FastAndLight" both
        /// match. Any other value maps to None.
        /// </summary>
        private Priority GetCollectionType()
        {
            switch (Systems.Utils.Util.GetStringConfigSetting("COLLECTION_TYPE").ToUpper())
            {
                case "FASTANDLIGHT":
                case "FAST_AND_LIGHT":
                    return Priority.FastAndLight;
                case "RECOMMENDED":
                case "RECOMMENDED_DEFAULT_OPTIONS":
                case "RECOMMENDED_(DEFAULT_OPTIONS)":
                    return Priority.Recommended;
               case "FULLCOLLECTION":
               case "FULL_COLLECTION":
                    return Priority.FullCollection;
                default:
                    return Priority.None;
            }

        }

        /// <summary>
        /// A recognised COLLECTION_TYPE filters by that set and ignores args entirely. With None,
        /// the NONE setting and the arguments switch tools on or off. SILENT then narrows the
        /// result in both cases.
        /// </summary>
        public List<Tool> GetEnabledTools(List<Tool> tools, string[] args)
        {
            bool onlyOption = false;
            string option = string.Empty;
            List<string> selectedOptions = new List<string>();
            var collectionType = GetCollectionType();

            if (collectionType != Priority.None)
            {
                // FullCollection keeps the whole list. Recommended keeps every entry too, since
                // each one lists it, while FastAndLight drops the entries without that value.
                if(collectionType != Priority.FullCollection)
                {
                    tools = tools.Where(t => t.Priority.Contains(collectionType)).ToList();
                }
            }
            else
            {
                // NONE starts from everything disabled. Arguments naming a command, such as
                // "CPUINFO", then re-enable single tools.
                if (Systems.Utils.Util.GetBoolConfigSetting("NONE"))
                {
                    foreach (var tool in tools)
                    {
                        tool.Enabled = false;
                    }
                }

                foreach (var arg in args)
                {
                    string sarg = arg.ToUpper();
                    // The match is on "ONLY" anywhere in the upper-cased argument, and Replace
                    // strips every occurrence. So "onlyDisk" selects "DISK", while a bare "ONLY"
                    // turns only-mode on with nothing selected.
                    if (sarg.Contains("ONLY"))
                    {
                        onlyOption = true;
                        option = sarg.Replace("ONLY", "");
                        if (option.Length > 0)
                        {
                            selectedOptions.Add(option);
                        }
                    }
                }

                // SYSTEM and OS are never switched off by only-mode. They stay in whatever state
                // earlier steps left them.
                var requiredCommandNames = new List<string> { "SYSTEM", "OS" };
                foreach (var tool in tools)
                {
                    var toolCommandName = tool.CommandName.ToUpper();
                    // "NO" plus the command name, compared case-insensitively, disables a tool.
                    // For example, "nousb" disables the USB entry. A plain command name argument
                    // enables it.
                    if (args.Any(a => a.Equals(string.Format("NO{0}", toolCommandName), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        tool.Enabled = false;
                    }
                    else
                    {
                        if (args.Any(a => a.Equals(toolCommandName, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            tool.Enabled = true;
                        }
                    }

                    // Only-mode runs after the NO/plain checks, so it wins over them. With args
                    // "NODISK ONLYDISK" the disk tool ends up enabled.
                    if (onlyOption)
                    {
                        if (selectedOptions.Contains(toolCommandName))
                        {
                            tool.Enabled = true;
                        }
                        else
                        {
                            // Worked case: with args "ONLYDISK" and NONE off, DISK is enabled and
                            // SYSTEM and OS stay enabled. Every other tool is disabled, so
                            // isSpecificOptions becomes true.
                            if (!requiredCommandNames.Contains(toolCommandName))
                            {
                                tool.Enabled = false;
                            }
                        }
                    }
                }
                // True when any tool ended up disabled. SaveAdvanceSetting then reports "Specific
                // Options" instead of "Full Collection".
                isSpecificOptions = tools.Any(t => !t.Enabled);
            }

            // When SILENT is set, tools whose IsSilientMode is false are also dropped, whatever
            // their Enabled state.
            if (!Systems.Utils.Util.GetBoolConfigSetting("SILENT"))
            {
                return tools.Where(a => a.Enabled == true).ToList();
            }
            else
            {
                return tools.Where(a => a.IsSilientMode && a.Enabled == true).ToList();
            }
        }

        /// <summary>
        /// A catalogue entry. Name is both the console label and the API endpoint path, and
        /// CommandName is the token matched against command-line arguments.
        /// </summary>
        public class Tool
        {
            public Tool()
            {
                // Tools start enabled, so selection works by switching tools off unless NONE is
                // set.
                Enabled = true;
            }
            public string Name { get; set; }
            public string CommandName { get; set; }
            public string Description { get; set; }
            public bool IsSilientMode { get; set; }
            public bool Enabled { get; set; }
            /// <summary>
            /// The collection types that include this tool. GetEnabledTools keeps a tool only if
            /// this list contains the configured type, except for FullCollection.
            /// </summary>
            public List<Priority> Priority { get; set; }
        }

        
        /// <summary>
        /// Maps the free-space endpoint's JSON onto public fields, which Json.NET fills by the
        /// JsonProperty names.
        /// </summary>
        public class GetDriveFreeSpaceResponseDto
        {
            /// <summary>
            /// The size of the files to be collected. GetDriveFreeSpace adds a 5 GB margin to it.
            /// </summary>
            [JsonProperty("zipFilesTotalSize")]
            public double DumpFilesSize;
            [JsonProperty("freeSpace")]
            public double DriveFreeSpace;
        }
        /// <summary>
        /// Values are compared with each Tool's Priority list and picked from the COLLECTION_TYPE
        /// setting.
        /// </summary>
        public enum Priority
        {
            /// <summary>
            /// Means no recognised COLLECTION_TYPE, which switches selection to the NONE setting
            /// and command-line arguments.
            /// </summary>
            None,
            FullCollection,
            Recommended,
            FastAndLight
        }
    }
}
