/*
 * Sends control commands to a sensor hub through HID output reports and reads its replies. The
 * commands cover mode switches, version and processor queries, the light sensor model, calibration
 * status, and the angle, hysteresis, reference and lid detection settings. Each HID command method
 * opens a handle with SensorHubObject.GetSensorHandle, fills the leading bytes of the shared
 * SensorHubObject.SensorHidObject.OutputReportBuffer and sends it with HidD_SetOutputReport,
 * retrying up to TotalNumberOfAttempts times. Query methods then call RetrieveInputReport, which
 * reads the shared InputReportBuffer and accepts it only if CheckInputReport finds the command
 * echoed, before they decode the payload from byte 4 onward. VerifySensorMode instead listens to
 * the gyrometer through the Sensor API and counts its data reports.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Microsoft.WindowsAPICodePack.Sensors;

namespace JaltaRia
{
    /// <summary>
    /// Instances hold only updateCount; the report buffers and handle source are reached through
    /// SensorHubObject, so all instances work on the same buffers.
    /// </summary>
    public class SensorClass
    {
        private const byte ControlNodeReportId = 0x0E; // The report ID of the feature input/output report that is the one addressed by the control node application
       
        /// <summary>
        /// Upper bound on tries for each HID send or read step; every loop stops at the first
        /// success, so a query can make up to 5 sends followed by up to 5 reads.
        /// </summary>
        private const int TotalNumberOfAttempts = 5;

        /// <summary>
        /// Codes written into output report bytes 1 to 3: byte 1 selects the command and bytes 2
        /// and 3 carry its arguments, for example SwitchMode with Bootloader0 and Bootloader1 gives
        /// bytes 99, 98, 97.
        /// </summary>
        private enum ControlNodeCommand_t
        {
            GetVersion = 0x20,
            CalibrationStatus = 0x30,

            SwitchMode = 99,
            Bootloader0 = 98,
            Bootloader1 = 97,
            Debug0 = 100,
            Debug1 = 101,

            GetProcessorType0 = 31,
            GetProcessorType1 = 0xFF,
            GetProcessorType2 = 0xF1,

            GetSensors = 0x88,
            GetLightSensor0 = 4,
            GetLightSensor1 = 4,
        };

        /// <summary>
        /// Number of gyrometer DataReportChanged events counted during VerifySensorMode; reset at
        /// the start of each verification and incremented by GyrometerDataReport_Updated.
        /// </summary>
        private int updateCount;

        public SensorClass()                                // Constructor
        {

        }

        /// <summary>
        /// Maps the requested hub mode to its switch routine; any mode other than Bootloader or
        /// Debug does nothing and returns false.
        /// </summary>
        public bool SwitchModes(SensorHubObject.Mode SensorHubMode)
        {
            var resultStatus = false;

            switch (SensorHubMode)
            {
                case SensorHubObject.Mode.Bootloader:
                    resultStatus=SwitchToBootloaderMode();
                    break;

                case SensorHubObject.Mode.Debug:
                    resultStatus=SwitchToDebugMode();
                    break;
            }
            return resultStatus;
        }

        /// <summary>
        /// Sends SwitchMode with the bootloader argument bytes over HID. If there is no handle or
        /// all five writes fail, it falls back to the custom sensor route, so the result is true
        /// when either path reports success.
        /// </summary>
        private bool SwitchToBootloaderMode()
        {
            var resultStatus = false;

            // The handle is disposed when the block ends; a null handle skips the HID write and
            // leaves resultStatus false, which leads to the fallback below.
            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    // The output buffer is shared by all commands. Only bytes 0 to 3 are written
                    // here, so any later bytes still hold values from the previous command when
                    // the whole buffer length is sent.
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.SwitchMode);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(ControlNodeCommand_t.Bootloader0);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(ControlNodeCommand_t.Bootloader1);

                    // Retries the write until the driver accepts it; success only means the report
                    // was sent, because no reply is read for a mode switch.
                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                 }
            }

            if (!resultStatus)
            {
                // Also reached when the handle was null, since resultStatus is still false in that
                // case.
                resultStatus = SwitchToBootloaderModeViaCustomSensor();
            }
           return resultStatus;
        }

        /// <summary>
        /// Requests bootloader mode through the Sensor API by writing two ReportInterval values in
        /// sequence. Returns true whenever the custom sensor object exists, without confirming that
        /// the device acted on it.
        /// </summary>
        private bool SwitchToBootloaderModeViaCustomSensor()
        {
            bool resultStatus = false;

            if (SensorApiClass.STCustomSensor != null)
            {
                resultStatus=true;
                // The two writes carry 99 then 98, the same numbers as SwitchMode and Bootloader0
                // in the HID command; keep them in this order.
                SensorApiClass.STCustomSensor.ReportInterval = 99;
                SensorApiClass.STCustomSensor.ReportInterval = 98;
             }

            return resultStatus;
         }

        /// <summary>
        /// Works like the bootloader switch but uses the Debug argument bytes and has no fallback:
        /// it returns false if the handle is null or all writes fail.
        /// </summary>
        private bool SwitchToDebugMode()
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.SwitchMode);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(ControlNodeCommand_t.Debug0);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(ControlNodeCommand_t.Debug1);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                }
            }
            return resultStatus;
        }

        /// <summary>
        /// Blocks the calling thread for up to about 120 seconds while waiting for at least one
        /// gyrometer data report, and returns true once any report has been counted. If
        /// SensorApiClass.STGyrometer is not set, no subscription or waiting takes place.
        /// </summary>
        public bool VerifySensorMode()
        {
            var resultStatus = false;

            if (SensorApiClass.STGyrometer != null)
            {
                try
                {
                         // Reset before subscribing so that only reports raised during this call
                         // are counted.
                         updateCount = 0;
                        // AutoUpdateDataReport is turned on so that the sensor raises
                        // DataReportChanged as new data arrives.
                        SensorApiClass.STGyrometer.AutoUpdateDataReport = true;
                        SensorApiClass.STGyrometer.DataReportChanged += GyrometerDataReport_Updated;

                        var timeout = 120;
                        // Polls once a second. The post-decrement lets the loop run at most 120
                        // times, and it exits early once the handler has counted a report.
                        // Example: a report at 3 s ends the wait at the next check, about 4 s in.
                        while (updateCount == 0 && timeout-- > 0) // Give 120 second to give a chance to user to interact with the application
                        {
                            Thread.Sleep(1000);
                        }

                        // Unsubscribes so that later reports stop incrementing updateCount between
                        // calls.
                        SensorApiClass.STGyrometer.DataReportChanged -= GyrometerDataReport_Updated;
                }
                catch
                {
                }
            }

            // Any exception from the Sensor API is swallowed above, so the result depends only on
            // whether a report was counted.
            if (updateCount > 0)
            {
                resultStatus = true;
            }
            return resultStatus;
        }

        /// <summary>
        /// Called for each gyrometer data report while subscribed; only the count is used, and the
        /// report content is ignored.
        /// </summary>
        private void GyrometerDataReport_Updated(Sensor sender, EventArgs e)
        {
            updateCount++;
        }

        /// <summary>
        /// Decides whether the input report echoes the command just sent by comparing bytes 0 to 3
        /// with the output buffer. On every firmware, a byte 2 mismatch fails at once unless the
        /// device put 0x05 there. When VersionNumber is above 0x20, all four bytes must match
        /// exactly, so 0x05 no longer rescues byte 2. At 0x20 or below, mismatches in bytes 0, 1
        /// and 3 are ignored. Example: sent 0E 20 62 61 and got 0E 20 05 61; this is accepted at
        /// VersionNumber 0x20 and rejected at 0x21.
        /// </summary>
        private bool CheckInputReport()
        {
            var result = true;
            for (byte i = 0; i < 4; i++)
            {
                if ((SensorHubObject.SensorHidObject.InputReportBuffer[i] != SensorHubObject.SensorHidObject.OutputReportBuffer[i]) && (i == 2) && SensorHubObject.SensorHidObject.InputReportBuffer[i] != 0x05)
                {
                    result = false;
                    break;
                }
                if (SensorHubObject.SensorHidObject.VersionNumber > 0x20)
                {
                    if (SensorHubObject.SensorHidObject.InputReportBuffer[i] != SensorHubObject.SensorHidObject.OutputReportBuffer[i])
                    {
                        result = false;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Reads the reply into the shared InputReportBuffer, retrying up to five times when the
        /// read fails or the reply does not echo the command. Returns true only for a read that
        /// passes CheckInputReport, and leaves the last reply in the buffer for the caller to
        /// decode.
        /// </summary>
        private bool RetrieveInputReport(SafeFileHandle SensorHandle)
        {
            var resultStatus = false;

            // HidD_GetInputReport expects the wanted report ID in byte 0 of the buffer, so it must
            // be set before reading.
            SensorHubObject.SensorHidObject.InputReportBuffer[0] = ControlNodeReportId;
            for (var i = 0; i < TotalNumberOfAttempts; i++)
            {
                resultStatus = NativeHidClass.HidD_GetInputReport(SensorHandle, SensorHubObject.SensorHidObject.InputReportBuffer, SensorHubObject.SensorHidObject.InputReportBuffer.Length);
                if (resultStatus)
                {
                    resultStatus = CheckInputReport();
                }
                if (resultStatus)
                {
                    break;
                }
            }
            return resultStatus;
        }

        /// <summary>
        /// Returns the bootloader version as a little-endian 16-bit value taken from reply bytes 4
        /// and 5. It returns 0 when the handle, the send or a valid reply is missing, so 0 cannot
        /// be told apart from failure.
        /// </summary>
        public short GetBootloaderVersion()
        {
            var resultStatus = false;
            short version = 0;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.GetVersion);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(ControlNodeCommand_t.Bootloader0);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(ControlNodeCommand_t.Bootloader1);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                    // The reply is read only after a successful send; if all sends fail, the
                    // version stays 0.
                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);
                     
                        if (resultStatus)
                        {
                            // Example: byte 4 = 0x34 and byte 5 = 0x12 give 0x1234 = 4660.
                            // Convert.ToInt16 throws OverflowException when byte 5 is 0x80 or
                            // more, because the combined int then exceeds 32767.
                            version = Convert.ToInt16(SensorHubObject.SensorHidObject.InputReportBuffer[4] | (SensorHubObject.SensorHidObject.InputReportBuffer[5] << 8));
                        }
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Identifies the hub processor from reply byte 4: 0x46 maps to STM32F103 and 0x4C to
        /// STM32L151. Any other byte, or a failure at any step, leaves Unknown.
        /// </summary>
        public SensorHubObject.Processor GetProcessorType()
        {
            var resultStatus = false;

            SensorHubObject.Processor processor = SensorHubObject.Processor.Unknown;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.GetProcessorType0);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(ControlNodeCommand_t.GetProcessorType1);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(ControlNodeCommand_t.GetProcessorType2);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);

                        if (resultStatus)
                        {
                            if (SensorHubObject.SensorHidObject.InputReportBuffer[4] == 0x46)
                            {
                                processor = SensorHubObject.Processor.STM32F103;
                            }
                            else if (SensorHubObject.SensorHidObject.InputReportBuffer[4] == 0x4C)
                            {
                                processor = SensorHubObject.Processor.STM32L151;
                            }
                        }
                    }
                }
            }

            return processor;
        }

        /// <summary>
        /// Reads the light sensor model name as a zero-terminated byte string starting at reply
        /// byte 4. Returns null when the handle, the write or the reply fails, and "Not Detected"
        /// when byte 4 is already zero.
        /// </summary>
        public string GetLightSensorModel()
        {
            var resultStatus = false;

            string modelName = null;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.GetSensors);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(ControlNodeCommand_t.GetLightSensor0);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(ControlNodeCommand_t.GetLightSensor0);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);

                          if (resultStatus)
                        {
                            // Each nonzero byte becomes one char with the same code, and appending
                            // to the initially null string works because concatenation treats null
                            // as empty. If no zero byte occurs before the end of the buffer,
                            // indexing past it throws IndexOutOfRangeException. Example: three
                            // nonzero bytes at 4 to 6 followed by 0 at 7 give a three-character
                            // name.
                            for (var i = 4; SensorHubObject.SensorHidObject.InputReportBuffer[i] != 0; i++)
                            {
                                modelName += Convert.ToChar(SensorHubObject.SensorHidObject.InputReportBuffer[i]);
                            }
                            if (modelName == null)
                            {
                                modelName = "Not Detected";
                            }
                        }
                    }
                }
            }


            return modelName;
        }

        /// <summary>
        /// Asks whether a physical sensor is calibrated. The return value tells whether the
        /// exchange succeeded, and CalibrationStatus is true only if reply byte 4 is exactly 1.
        /// CalibrationStatus is cleared first, so it reads false after any failure.
        /// </summary>
        public bool GetCalibrationStatus(PhysicalSensorType_t PhysicalSensorType, ref bool CalibrationStatus)
        {
            var resultStatus = false;

            CalibrationStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    // Argument byte 2 carries 0x30 combined with the sensor type; the angle,
                    // hysteresis and reference commands below use 0x38 combined with the
                    // accelerometer instead.
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x30 | Convert.ToByte(PhysicalSensorType));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.GetZeroLevelCalibration);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }

                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);

                        if (resultStatus)
                        {
                            CalibrationStatus = (SensorHubObject.SensorHidObject.InputReportBuffer[4] == 1 ? true : false);
                        }
                    }

                }
            }

                return resultStatus;
        }


        /// <summary>
        /// Writes a 16-bit angle to the accelerometer settings. Only a send is done, so true means
        /// the report was accepted, not that the device applied it.
        /// </summary>
        public bool SetAngle(int angle)
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x38 | Convert.ToByte(PhysicalSensorType_t.Accelerometer));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.SetAngle);
                    // Split into little-endian bytes 4 and 5; masking keeps each Convert.ToByte
                    // call in range and drops bits above 16. Example: 300 gives 0x2C then 0x01,
                    // while -1 gives 0xFF 0xFF and reads back through GetAngle as 65535.
                    SensorHubObject.SensorHidObject.OutputReportBuffer[4] = Convert.ToByte(angle & 0xff);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[5] = Convert.ToByte((angle >> 8) & 0xff);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                }

            }
            return resultStatus;
        }

        /// <summary>
        /// Reads the accelerometer angle setting from reply bytes 4 and 5 as an unsigned 16-bit
        /// value from 0 to 65535; angle is assigned only when the exchange succeeds.
        /// </summary>
        public bool GetAngle(ref int angle)
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x38 | Convert.ToByte(PhysicalSensorType_t.Accelerometer));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.GetAngle);

                    // Output bytes 4 and 5 are not written here, so they still carry whatever the
                    // last command left in the shared buffer.
                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }

                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);

                        if (resultStatus)
                        {
                            angle = SensorHubObject.SensorHidObject.InputReportBuffer[4] | (SensorHubObject.SensorHidObject.InputReportBuffer[5] << 8);
                        }

                    }

                }
            }
            return resultStatus;
        }

        /// <summary>
        /// Uses the same layout as SetAngle, with the hysteresis value in little-endian bytes 4 and
        /// 5 and the same truncation to 16 bits; true means only that the report was sent.
        /// </summary>
        public bool SetHysteresis(int hysteresis)
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x38 | Convert.ToByte(PhysicalSensorType_t.Accelerometer));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.SetHysteresis);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[4] = Convert.ToByte(hysteresis & 0xff);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[5] = Convert.ToByte((hysteresis >> 8) & 0xff);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                }
            }

            return resultStatus;
        }

        /// <summary>
        /// Mirrors GetAngle for the hysteresis setting, giving a value from 0 to 65535; hysteresis
        /// is left unchanged on failure.
        /// </summary>
        public bool GetHysteresis(ref int hysteresis)
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x38 | Convert.ToByte(PhysicalSensorType_t.Accelerometer));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.GetHysteresis);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }

                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);

                        if (resultStatus)
                        {
                            hysteresis = SensorHubObject.SensorHidObject.InputReportBuffer[4] | (SensorHubObject.SensorHidObject.InputReportBuffer[5] << 8);
                        }

                    }
                }
            }
            return resultStatus;
        }

        /// <summary>
        /// Sends the SetScreen sub-command with no payload; GetReference reads the resulting
        /// setting back.
        /// </summary>
        public bool SetReferenceToScreen()
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x38 | Convert.ToByte(PhysicalSensorType_t.Accelerometer));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.SetScreen);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                }
            }

            return resultStatus;
        }


        /// <summary>
        /// Counterpart of SetReferenceToScreen that sends the SetBase sub-command; it is write-only
        /// as well.
        /// </summary>
        public bool SetReferenceToBase()
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x38 | Convert.ToByte(PhysicalSensorType_t.Accelerometer));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.SetBase);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                }
            }

            return resultStatus;
        }

        /// <summary>
        /// Reads which reference is active: a nonzero reply byte 4 sets AreSensorsInScreen to true
        /// and zero sets it to false. On failure, the ref argument keeps its incoming value.
        /// </summary>
        public bool GetReference(ref bool AreSensorsInScreen)
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(0x38 | Convert.ToByte(PhysicalSensorType_t.Accelerometer));
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.GetReference);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);

                        if (resultStatus)
                        {
                            AreSensorsInScreen = (SensorHubObject.SensorHidObject.InputReportBuffer[4] == 0) ? false : true;
                        }

                    }

                }
            }
            return resultStatus;
        }


        /// <summary>
        /// Lid detection puts LidDetect in argument byte 2 instead of the 0x38 accelerometer prefix
        /// and reuses CalibrationType_t values as the byte 3 sub-code. GetAngle here enables it,
        /// SetAngle in DisableLidDetection disables it, and GetLidDetect queries it.
        /// </summary>
        public bool EnableLidDetection()
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(CalibrationType_t.LidDetect);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.GetAngle);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }

                }
            }
            return resultStatus;
        }

        /// <summary>
        /// Write-only like EnableLidDetection; true means the report was sent.
        /// </summary>
        public bool DisableLidDetection()
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {
                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(CalibrationType_t.LidDetect);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.SetAngle);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                }

            }
            return resultStatus;
        }

        /// <summary>
        /// Reads the lid detection flag from reply byte 4, where nonzero means enabled;
        /// IsLidDetectEnabled is assigned only on success.
        /// </summary>
        public bool GetLidDetectionState(ref bool IsLidDetectEnabled)      
        {
            var resultStatus = false;

            using (var SensorHandle = SensorHubObject.GetSensorHandle())
            {
                if (SensorHandle != null)
                {

                    SensorHubObject.SensorHidObject.OutputReportBuffer[0] = ControlNodeReportId;
                    SensorHubObject.SensorHidObject.OutputReportBuffer[1] = Convert.ToByte(ControlNodeCommand_t.CalibrationStatus);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[2] = Convert.ToByte(CalibrationType_t.LidDetect);
                    SensorHubObject.SensorHidObject.OutputReportBuffer[3] = Convert.ToByte(CalibrationType_t.GetLidDetect);

                    for (var i = (ushort)0; i < TotalNumberOfAttempts; i++)
                    {
                        resultStatus = NativeHidClass.HidD_SetOutputReport(SensorHandle, SensorHubObject.SensorHidObject.OutputReportBuffer, SensorHubObject.SensorHidObject.OutputReportBuffer.Length);
                        if (resultStatus)
                        {
                            break;
                        }
                    }
                    if (resultStatus)
                    {
                        resultStatus = RetrieveInputReport(SensorHandle);

                        if (resultStatus)
                        {
                            IsLidDetectEnabled = (SensorHubObject.SensorHidObject.InputReportBuffer[4] == 0) ? false : true;
                       }

                    }
                }
            }
            return resultStatus;
        }
    }
}
