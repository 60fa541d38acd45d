/*
 * Builds a text report of processor properties by running one WMI query per property against
 * Win32_Processor in root\CIMV2, writing one labelled line for each. It then adds a line pointing
 * to vendor specifications, chosen by matching the processor name. The labels are padded so every
 * "=" lines up in the same column. The first failure stops the remaining lines and is logged, but
 * any lines written before it are still returned as the result.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace MimeRa.Systems.Tools
{
    /// <summary>
    /// Each Run writes into a fresh StringWriter and stores the text on the injected result,
    /// replacing any earlier Result.
    /// </summary>
    public class CPUInformationTool : ICPUInformationTool
    {
        private readonly IToolResult toolResult;
        private readonly ILogger<CPUInformationTool> logger;
        public string BatchId { get; set; }

        public CPUInformationTool(IToolResult toolResult, ILogger<CPUInformationTool> logger)
        {
            this.toolResult = toolResult;
            this.logger = logger;
        }

        public IToolResult Run()
        {
            StringWriter sw = new StringWriter();
            try
            {
                // The name is kept in a variable because the vendor checks below reuse it. If the
                // query yields null, the property lines still print, then the Contains call throws
                // and the catch logs it, so no link line is added.
                var name = Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Name FROM Win32_Processor");
                sw.WriteLine(string.Format("Name                                        = {0}", name));
                // Every line is its own query. The query text covers all processor instances;
                // which instance supplies the value is left to QueryWMISingleValue.
                sw.WriteLine(string.Format("Version                                     = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  Description FROM Win32_Processor")));
                sw.WriteLine(string.Format("Number of Cores                             = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  NumberOfCores FROM Win32_Processor")));
                sw.WriteLine(string.Format("Number of Enabled Cores                     = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  NumberOfEnabledCore FROM Win32_Processor")));
                sw.WriteLine(string.Format("Number of Logical Processors                = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT NumberOfLogicalProcessors FROM Win32_Processor")));
                // Cache sizes and the other numeric properties are written as the query returns
                // them, with no unit added.
                sw.WriteLine(string.Format("L2 Cache Size                               = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  L2CacheSize FROM Win32_Processor")));
                sw.WriteLine(string.Format("L3 Cache Size                               = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  L3CacheSize FROM Win32_Processor")));
                sw.WriteLine(string.Format("Address Width                               = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  AddressWidth FROM Win32_Processor")));
                // Architecture, Characteristics and ProcessorType are printed as returned; no
                // mapping of codes to names happens here.
                sw.WriteLine(string.Format("Architecture                                = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  Architecture FROM Win32_Processor")));
                sw.WriteLine(string.Format("Characteristics                             = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  Characteristics FROM Win32_Processor")));
                sw.WriteLine(string.Format("Current Clock Speed                         = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  CurrentClockSpeed FROM Win32_Processor")));
                sw.WriteLine(string.Format("Maximum Clock Speed                         = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  MaxClockSpeed FROM Win32_Processor")));
                sw.WriteLine(string.Format("Current Voltage                             = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  CurrentVoltage FROM Win32_Processor")));
                sw.WriteLine(string.Format("Data Width                                  = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  DataWidth FROM Win32_Processor")));
                sw.WriteLine(string.Format("Load Percentage                             = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  LoadPercentage FROM Win32_Processor")));
                sw.WriteLine(string.Format("Processor ID                                = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  ProcessorId FROM Win32_Processor")));
                sw.WriteLine(string.Format("Processor Type                              = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  ProcessorType FROM Win32_Processor")));
                sw.WriteLine(string.Format("Revision                                    = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  Revision FROM Win32_Processor")));
                sw.WriteLine(string.Format("Second Level Address Translation Extensions = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  SecondLevelAddressTranslationExtensions FROM Win32_Processor")));
                sw.WriteLine(string.Format("Stepping                                    = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  Stepping FROM Win32_Processor")));
                sw.WriteLine(string.Format("Virtualization Firmware Enabled             = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  VirtualizationFirmwareEnabled FROM Win32_Processor")));
                sw.WriteLine(string.Format("VM Monitor Mode Extensions                  = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  VMMonitorModeExtensions FROM Win32_Processor")));
                sw.WriteLine(string.Format("Thread Count                                = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  ThreadCount FROM Win32_Processor")));
                sw.WriteLine(string.Format("VoltageCaps                                 = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT  VoltageCaps FROM Win32_Processor")));

                // The tests run in order and the first match wins. The first two compare
                // case-sensitively against the raw name, and the later ones use an upper-cased
                // copy.
                if (name.Contains("AMD")) { sw.WriteLine("\nAMD CPU Specifications can be found at https://www.amd.com/en/products/specifications/processors.html"); }
                else if (name.Contains("Intel")) { sw.WriteLine("\nIntel CPU Specifications can be found at https://ark.intel.com/#@Processors"); }
                else if (name.ToUpper().Contains("SNAPDRAGON(R) X PLUS"))
                {
                    sw.WriteLine("\nQualcomm  CPU Specifications can be found at https://www.qualcomm.com/products/mobile/snapdragon/laptops-and-tablets/snapdragon-x-plus");
                }
                else if (name.ToUpper().Contains("QUAL")) { sw.WriteLine("\nQualcomm CPU Specifications can be found at https://www.qualcomm.com/products/technology/processors"); }
            }
            catch (Exception ex)
            {
                // The exception goes only to the logger, not into the report, so a failed run
                // shows only the lines written before the failure.
                logger.LogError(ex, "Error while collecting CPU information");
            }
            // Set outside the try, so a result is returned even after a failure.
            toolResult.Result = sw.ToString();
            return toolResult;
        }//eof Run

    }//end class
}//eo namespace
