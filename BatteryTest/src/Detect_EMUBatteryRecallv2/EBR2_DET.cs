/*
 * Decides whether a machine's batteries fall under a recall by passing three gates in order.
 * First, the system ID must appear in an embedded XML list. Second, the three characters after the
 * first three of the system serial number must form a number no greater than 844. Third, the
 * batteries are read and checked through a web service. A test-mode input from Program lets each
 * of the first two gates be bypassed. Failing a gate sets both battery recall states in the passed
 * SystemInfo to NoRecall, a specific unavailable-status text sets both to NotAvailable, and the
 * decision is kept in recallNeed.
 */
using BatteryTest;
using BatteryTest.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Detect_EMUBatteryRecallv2
{
    class EBR2_DET
    {
        private string sysId = string.Empty;
        private string serialNumber = string.Empty;
        private bool isSysIdOk;
        private bool isSNok;
        /// <summary>
        /// Set only in the battery stage: true when either detected battery reports Recall, false
        /// when the service status text signals unavailability.
        /// </summary>
        private bool recallNeed;
        /// <summary>
        /// Program instance used for every log line, the system ID and serial number queries, and
        /// the test-mode check.
        /// </summary>
        private Program BT = new Program();

        /// <summary>
        /// Main Method to detect and validate the battery recall 
        /// </summary>
        /// <param name="sysInfo"></param>
        public void runDetection(ref IXVEVO.BRCU.SystemInfo sysInfo)
        {
            BT.WriteDebugLogs("Battery Recall Detection Started...");
            //get the SysID to check if this systemId is on List
            BT.WriteDebugLogs("Starting Detect SysIds:");
            try
            {
                //get the SysId
                sysId = BT.GetSystemID();

                // Parses the embedded resource as XML and takes the first SysId child of the root
                // whose text equals sysId. It yields null when none matches, so the Equals test
                // below is false.
                string SysIDfound = XDocument.Parse(Resources.EMUBatteryRecall_v2_SysId).Root.Elements("SysId").Select(element => element.Value).Where(s => s == sysId).FirstOrDefault();

                if (sysId.Equals(SysIDfound))
                {
                    isSysIdOk = true;
                }

                if (isSysIdOk)
                {
                    BT.WriteDebugLogs("This SysId is : " + sysId + " . Excepted a True, got True");
                }
                else
                {
                    BT.WriteDebugLogs("This SysId is not included in the list, Actual Value is: " + sysId);
                    BT.WriteDebugLogs("There is no battery recall for this SysID.");
                }
            }
            catch (Exception ex)
            {
                // A failure here, such as a null sysId, leaves isSysIdOk false, so the serial gate
                // runs only in test mode.
                BT.WriteDebugLogs("An exception occurred while getting the SysId Value !!! " + ex.Message);
            }

            //Check the Serial Number of the first battery
            if (isSysIdOk || BT.GetTestModeInput())
            {
                BT.WriteDebugLogs("Starting Detect SerialNumber:");
                try
                {
                    // The serial is filled through the ref parameter. A false return skips both
                    // the check and its log line.
                    if (BT.GetSystemSerialNumber(ref serialNumber))
                    {
                        // Characters at indexes 3 to 5 are read as an integer. If those characters
                        // are "843", the value 843 passes, while "845" fails. A serial shorter
                        // than six characters, or non-digits there, throws and is logged below,
                        // leaving isSNok false.
                        if (Convert.ToInt32(serialNumber.Substring(3, 3)) <= 844)
                        {
                            isSNok = true;
                        }
                        BT.WriteDebugLogs("This SerialNumber is : " + serialNumber + " . Excepted a True, got " + isSNok.ToString());
                    }
                }
                catch (Exception ex)
                {
                    BT.WriteDebugLogs("An exception occurred while getting the SerialNumber Value !!! " + ex.Message);
                }

                //Check the Battery Recall State
                if (isSNok || BT.GetTestModeInput())
                {
                    BT.WriteDebugLogs("Starting Detect Batteries and Check Status:");
                    try
                    {
                        // A null sysInfo skips the battery stage without logging.
                        if (sysInfo != null)
                        {
                            // Battery data is refreshed before logging and validation so both use
                            // current values.
                            sysInfo.ReadSystemInfo();
                            BT.WriteDebugLogs("Primary Battery ( CT:" + sysInfo.PrimaryBattery.CTNumber + ", SN:" + sysInfo.PrimaryBattery.SerialNumber + " )");
                            BT.WriteDebugLogs("Secondary Battery ( CT:" + sysInfo.SecondaryBattery.CTNumber + ", SN:" + sysInfo.SecondaryBattery.SerialNumber + " )");

                            // Asks the web service for recall states. Its bool result is not used;
                            // the outcome is read from sysInfo fields afterwards.
                            ValidateBatteries(ref sysInfo);
                            
                            //checking if there is any error in communication with the web service
                            if (sysInfo.WebxStatus == "Web service is not available , please check back later")
                            {
                                // An exact match of this status text marks both batteries
                                // NotAvailable and reports no recall, replacing any state the
                                // service call set.
                                BT.WriteDebugLogs(sysInfo.WebxStatus);

                                //Setup as NotAvailable for both Batteries
                                sysInfo.PrimaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NotAvailable;
                                sysInfo.SecondaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NotAvailable;
                                
                                recallNeed = false;
                            }
                            else
                            {
                                //checking if there battery is on recall or not
                                bool isPrimaryOnRecall = false;
                                bool isSecondaryOnRecall = false;

                                // A slot whose CT number is the "No Battery Detected" text is
                                // ignored even if its state says Recall.
                                if ((sysInfo.PrimaryBattery.CTNumber != "No Battery Detected") && (sysInfo.PrimaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall))
                                {
                                    isPrimaryOnRecall = true;
                                }

                                if ((sysInfo.SecondaryBattery.CTNumber != "No Battery Detected") && ((sysInfo.SecondaryBattery.RecallState == IXVEVO.BRCU.RecallStateEnum.Recall)))
                                {
                                    isSecondaryOnRecall = true;
                                }

                                recallNeed = (isPrimaryOnRecall || isSecondaryOnRecall);
                                
                                BT.WriteDebugLogs("Primary Battery  Status : " + sysInfo.PrimaryBattery.RecallState.ToString());
                                BT.WriteDebugLogs("Secondary Battery  Status : " + sysInfo.SecondaryBattery.RecallState.ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        BT.WriteDebugLogs("An exception occurred while getting the Battery Recall State : " + ex.Message);
                    }

                }
                else
                {
                    // Reached only when the serial gate fails and test mode is off.
                    sysInfo.PrimaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
                    sysInfo.SecondaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
                }
            }
            else
            {
                // Reached when the system ID gate fails and test mode is off, so no serial or
                // battery check runs.
                sysInfo.PrimaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
                sysInfo.SecondaryBattery.RecallState = IXVEVO.BRCU.RecallStateEnum.NoRecall;
            }

            BT.WriteDebugLogs("... Battery Recall Detection Ended");
        }//end of runDetection

        /// <summary>
        /// Contacts the batteryretrieval webservice to validate batteries
        /// </summary>
        /// <param name="sysInfo"></param>
        /// <returns></returns>
        private bool ValidateBatteries(ref IXVEVO.BRCU.SystemInfo sysInfo)
        {
            // Starts true so that, with no detected batteries, the service is not contacted and
            // validation counts as succeeded.
            bool batteryValidationSucceeded = true;

            try
            {
                if (sysInfo.NumDetectedBatteries > 0)
                {
                    BT.WriteDebugLogs("Battery detected : Start Battery Validation through Webservice.");

                    var webServiceObject = new IXVEVO.BRCU.WebServices();

                    batteryValidationSucceeded = webServiceObject.GetBatteryStatus(ref sysInfo);
                }
            }
            catch (Exception ex)
            {
                // Any exception from creating or calling the service reports failure instead of
                // propagating.
                batteryValidationSucceeded = false;
                BT.WriteDebugLogs("An exception occurred 'ValidateBatteries' : " + ex.Message);
            }

            return batteryValidationSucceeded;
        }

    }//End EBR2_DET
}
