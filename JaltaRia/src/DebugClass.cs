/*
 * Drives a sensor hub's debug interface over HID. It switches the hub out of debug mode, reads
 * raw, offset, sensitivity and orientation data for the motion sensors, and reads or writes light
 * sensor calibration. Each operation opens a handle with SensorHubObject.GetDebugHandle and builds
 * a request in SensorHubObject.DebugHidObject.OutputReportBuffer: the report ID in byte 0, the
 * command in byte 1, then any payload. It sends the request with HidD_SetOutputReport, trying up
 * to five times. Queries then call RetrieveInputReport, which accepts a reply only if its first
 * three bytes match the request, and decode fields with ByteConverter at fixed offsets. The class
 * keeps no state of its own.
 */
using Microsoft.Win32.SafeHandles;
using System;

namespace JaltaRia
{
    /// <summary>
    /// Define debug class
    /// </summary>
    public class DebugClass
    {
        /// <summary>
        /// Report ID definition
        /// </summary>
        private const byte SensorSelfTestReportId = 3;
        /// <summary>
        /// Report ID placed in byte 0 of every motion sensor query and set command; queries also
        /// expect it back in byte 0 of the reply.
        /// </summary>
        private const byte MotionSensorCalibrationReportId = 4;
        /// <summary>
        /// Report ID placed in byte 0 of every light sensor calibration command, checked in replies
        /// the same way as the motion sensor ID.
        /// </summary>
        private const byte LightSensorCalibrationReportId = 5;

        /// <summary>
        /// Total number of attempts
        /// </summary>
        private const int TotalNumberOfAttempts = 5;

        /// <summary>
        /// Sensor self test command definition
        /// </summary>
        public enum SensorSelfTestCommand_t
        {
            /// <summary>
            /// Command to exit debug mode
            /// </summary>
            ExitDebugMode = 0x6E,

            /// <summary>
            /// Command to exit to sensor mode
            /// </summary>
            ExitToSensorMode = 0x6F,

            /// <summary>
            /// Command to exit to boot loader
            /// </summary>
            ExitToBootloader = 0x6D
        }

        /// <summary>
        /// Sensor orientation definition
        /// </summary>
        public enum SensorOrientation_t
        {
            /// <summary>
            /// Unknown orientation
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// LMN_000 orientation
            /// </summary>
            LMN_000 = 0x654,

            /// <summary>
            /// LMN_001 orientation
            /// </summary>
            LMN_001 = 0x641,

            /// <summary>
            /// LMN_010 orientation
            /// </summary>
            LMN_010 = 0x610,

            /// <summary>
            /// LMN_011 orientation
            /// </summary>
            LMN_011 = 0x605,

            /// <summary>
            /// LMN_100 orientation
            /// </summary>
            LMN_100 = 0x214,

            /// <summary>
            /// LMN_101 orientation
            /// </summary>
            LMN_101 = 0x245,

            /// <summary>
            /// LMN_110 orientation
            /// </summary>
            LMN_110 = 0x250,

            /// <summary>
            /// LMN_111 orientation
            /// </summary>
            LMN_111 = 0x201
        }

        /// <summary>
        /// Motion sensor calibration command definition
        /// </summary>
        public enum MotionSensorCalibrationCommand_t
        {
            /// <summary>
            /// Command to set the accelerometer offset values
            /// </summary>
            SetAccelerometerOffsetValues = 0x01,

            /// <summary>
            /// Command to set the gyrometer offset values
            /// </summary>
            SetGyrometerOffsetValues = 0x02,

            /// <summary>
            /// Command to set the magnetometer offset values
            /// </summary>
            SetMagnetometerOffsetValues = 0x03,

            /// <summary>
            /// Command to set the accelerometer orientation
            /// </summary>
            SetAccelerometerOrientation = 0x11,

            /// <summary>
            /// Command to set the gyrometer orientation
            /// </summary>
            SetGyrometerOrientation = 0x12,

            /// <summary>
            /// Command to set the magnetometer orientation
            /// </summary>
            SetMagnetometerOrientation = 0x23,

            /// <summary>
            /// Command to set the accelerometer sensitivity values
            /// </summary>
            SetAccelerometerSensitivityValues = 0x31,

            /// <summary>
            /// Command to set the gyrometer sensitivity values
            /// </summary>
            SetGyrometerSensitivityValues = 0x32,

            /// <summary>
            /// Command to set the magnetometer sensitivity values
            /// </summary>
            SetMagnetometerSensitivityValues = 0x33,

            /// <summary>
            /// Command to get the accelerometer offset values
            /// </summary>
            GetAccelerometerOffsetValues = 0x81,

            /// <summary>
            /// Command to get the gyrometer offset values
            /// </summary>
            GetGyrometerOffsetValues = 0x82,

            /// <summary>
            /// Command to get the magnetometer offset values
            /// </summary>
            GetMagnetometerOffsetValues = 0x83,

            /// <summary>
            /// Command to get the accelerometer orientation
            /// </summary>
            GetAccelerometerOrientation = 0x91,

            /// <summary>
            /// Command to get the gyrometer orientation
            /// </summary>
            GetGyrometerOrientation = 0x92,

            /// <summary>
            /// Command to get the magnetometer orientation
            /// </summary>
            GetMagnetometerOrientation = 0x93,

            /// <summary>
            /// Command to get the accelerometer sensitivity values
            /// </summary>
            GetAccelerometerSensitivityValues = 0xA1,

            /// <summary>
            /// Command to get the gyrometer sensitivity values
            /// </summary>
            GetGyrometerSensitivityValues = 0xA2,

            /// <summary>
            /// Command to get the magnetometer sensitivity values
            /// </summary>
            GetMagnetometerSensitivityValues = 0xA3,

            /// <summary>
            /// Command to get the raw accelerometer values
            /// </summary>
            GetRawAccelerometerValues = 0xC1,

            /// <summary>
            /// Command to get the raw gyrometer values
            /// </summary>
            GetRawGyrometerValues = 0xC2,

            /// <summary>
            /// Command to get the raw magnetometer values
            /// </summary>
            GetRawMagnetometerValues = 0xC3
        }

        /// <summary>
        /// Light sensor calibration command definition
        /// </summary>
        public enum LightSensorCalibrationCommand_t
        {
            /// <summary>
            /// Command to set the light sensor calibration values via coefficient
            /// </summary>
            SetLightSensorCalibrationValuesViaCoefficient = 0x01,

            /// <summary>
            /// Command to set the light sensor calibration values via raw data
            /// </summary>
            SetLightSensorCalibrationValuesViaRawData = 0x41,

            /// <summary>
            /// Command to get the light sensor calibration values
            /// </summary>
            GetLightSensorCalibrationValues = 0x81,

            /// <summary>
            /// Command to get the raw light sensor value
            /// </summary>
            GetRawLightSensorValue = 0xC1
        }

        /// <summary>
        /// The actual constructor
        /// </summary>
        public DebugClass()
        {
        }

        /// <summary>
        /// Switch between modes
        /// </summary>
        /// <param name="SensorHubMode">Sensor hub mode</param>
        /// <returns>The result of the operation</returns>
        public bool SwitchModes(SensorHubObject.Mode SensorHubMode)
        {
            // Stays false for any mode other than Bootloader or Sensor, so such a mode reports
            // failure without opening a handle or sending anything.
            var returnCode = false;

            switch (SensorHubMode)
            {
                // Both targets send the same exit command in byte 1 and differ only in byte 2,
                // which names the mode to enter.
                case SensorHubObject.Mode.Bootloader:
                    returnCode = SwitchToBootloaderMode();
                    break;
                case SensorHubObject.Mode.Sensor:
                    returnCode = SwitchToSensorMode();
                    break;
            }

            return returnCode;
        }

        /// <summary>
        /// Switch to sensor mode
        /// </summary>
        /// <returns>The result of the operation</returns>
        private bool SwitchToSensorMode()
        {
            // False is returned if no handle can be opened or all five sends fail. No reply is
            // read, so true only means the device accepted the output report.
            var result = false;

            // The using block disposes the handle when it ends, so each call opens and closes a
            // handle of its own.
            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                // A null handle means the debug interface could not be opened; the method then
                // returns false without writing the buffer.
                if (debugHandle != null)
                {
                    // Request layout: byte 0 is the self-test report ID, byte 1 the exit command,
                    // byte 2 the mode to enter. Bytes after index 2 are not written by this
                    // method.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = SensorSelfTestReportId;
                    SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(SensorSelfTestCommand_t.ExitDebugMode);
                    SensorHubObject.DebugHidObject.OutputReportBuffer[2] = Convert.ToByte(SensorSelfTestCommand_t.ExitToSensorMode);

                    // Tries the send up to TotalNumberOfAttempts (5) times and stops at the first
                    // success. result holds the outcome of the last attempt, so five failed sends
                    // leave it false.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        result = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        if (result)
                        {
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Switch to boot loader mode
        /// </summary>
        /// <returns>The result of the operation</returns>
        private bool SwitchToBootloaderMode()
        {
            // Same flow and outcomes as SwitchToSensorMode: false if no handle opens or every send
            // fails, and no reply is read afterwards.
            var result = false;

            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                if (debugHandle != null)
                {
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = SensorSelfTestReportId;
                    SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(SensorSelfTestCommand_t.ExitDebugMode);
                    // The only difference from the sensor-mode request: byte 2 names the
                    // bootloader as the target.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[2] = Convert.ToByte(SensorSelfTestCommand_t.ExitToBootloader);

                    // Same five-attempt send as the sensor-mode switch, ending at the first
                    // accepted report.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        result = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        if (result)
                        {
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Verify the debug mode
        /// </summary>
        /// <returns>The result of the operation</returns>
        public bool VerifyDebugMode()
        {
            // Treats the hub as being in debug mode only when a raw accelerometer read both
            // succeeds and yields at least one nonzero axis.
            var result = false;

            var rawAccelerometerValues = new int[3];
            // Both names refer to the same array, so values that GetRawMotionSensorValues writes
            // through accelerometerValueVector are read back from rawAccelerometerValues.
            var accelerometerValueVector = rawAccelerometerValues;

            // GetRawMotionSensorValues clears the array before any I/O, so if the read fails all
            // three entries are zero and the check below is skipped.
            result = GetRawMotionSensorValues(PhysicalSensorType_t.Accelerometer, accelerometerValueVector);

            if (result)
            {
                // An all-zero reading counts as failure even though the transfer worked. For
                // example, {0, 0, 0} gives false, while {0, 0, 5} gives true.
                result = (rawAccelerometerValues[0] != 0) || (rawAccelerometerValues[1] != 0) || (rawAccelerometerValues[2] != 0);
            }

            return result;
        }

        /// <summary>
        /// Check input report buffer back and forth
        /// </summary>
        /// <returns>The result of the operation</returns>
        private bool CheckInputReport()
        {
            // Starts true and turns false at the first mismatch in the three header bytes (report
            // ID, command, byte 2), so a reply counts only if it repeats the header of the request
            // that was sent.
            var result = true;

            // Compares only indices 0, 1 and 2. Payload bytes from index 3 on are not compared,
            // since they carry the answer rather than an echo.
            for (byte byteCounter = 0; byteCounter < 3; byteCounter++)
            {
                // Example: a request starting {4, 0xC1, 0x37} accepts a reply starting {4, 0xC1,
                // 0x37} but rejects one starting {4, 0x81, 0x37}, because the command byte
                // differs.
                if (SensorHubObject.DebugHidObject.InputReportBuffer[byteCounter] != SensorHubObject.DebugHidObject.OutputReportBuffer[byteCounter])
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Retrieve the input report
        /// </summary>
        /// <param name="DebugHandle">Handle of the debug port</param>
        /// <param name="ReportId">The report ID</param>
        /// <returns>The result of the operation</returns>
        private bool RetrieveInputReport(SafeFileHandle DebugHandle, byte ReportId)
        {
            var returnCode = false;
            // HidD_GetInputReport reads the report whose ID is in the first byte of the buffer, so
            // the ID must be written before the call.
            SensorHubObject.DebugHidObject.InputReportBuffer[0] = ReportId;

            // Up to five attempts. An attempt counts only if the read succeeds and the header
            // matches, so an unrelated or out-of-date reply leads to another read rather than
            // being decoded.
            for (var numberOfAttempts = 0; numberOfAttempts < TotalNumberOfAttempts; numberOfAttempts++)
            {
                // Reads synchronously into the whole input buffer, using its full length as the
                // report size.
                returnCode = NativeHidClass.HidD_GetInputReport(DebugHandle, SensorHubObject.DebugHidObject.InputReportBuffer, SensorHubObject.DebugHidObject.InputReportBuffer.Length);

                if (returnCode)
                {
                    // The read worked, so the result now depends on CheckInputReport.
                    // OutputReportBuffer must therefore still hold the request just sent when this
                    // method runs.
                    returnCode = CheckInputReport();
                }

                // Leaves the loop only on a read that both succeeded and matched; otherwise the
                // next attempt overwrites the buffer.
                if (returnCode)
                {
                    break;
                }
            }

            // False after five failed or mismatched attempts; callers decode the input buffer only
            // when this is true.
            return returnCode;
        }

        /// <summary>
        /// Get raw motion sensor values
        /// </summary>
        /// <param name="SensorType">The sensor type to get the raw data for</param>
        /// <param name="RawSensorValues">The outputs raw sensor values</param>
        /// <returns>The result of the operation</returns>
        public bool GetRawMotionSensorValues(PhysicalSensorType_t SensorType, int[] RawSensorValues)
        {
            // Returns false when the array length is not exactly 3, no handle opens, every send
            // fails, or no matching reply arrives. A null array throws NullReferenceException at
            // the length check.
            var returnCode = false;

            // Only three-element arrays are accepted, one slot per returned value. An array of any
            // other length is returned untouched along with false.
            if (RawSensorValues.Length == 3)
            {
                // Cleared before any I/O, so every failure from here on leaves zeros rather than
                // the caller's earlier values.
                Array.Clear(RawSensorValues, 0, RawSensorValues.Length);

                using (var debugHandle = SensorHubObject.GetDebugHandle())
                {
                    // Without a handle, returnCode stays false and the zeroed array is the result.
                    if (debugHandle != null)
                    {
                        // Byte 0 selects the motion sensor report; byte 1, set in the switch,
                        // names the raw reading of the requested sensor.
                        SensorHubObject.DebugHidObject.OutputReportBuffer[0] = MotionSensorCalibrationReportId;

                        switch (SensorType)
                        {
                            case PhysicalSensorType_t.Accelerometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetRawAccelerometerValues);
                                break;
                            case PhysicalSensorType_t.Gyrometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetRawGyrometerValues);
                                break;
                            case PhysicalSensorType_t.Magnetometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetRawMagnetometerValues);
                                break;
                        }

                        // A new Random is created on each call; its only use is the single byte
                        // below.
                        var random = new Random();
                        // Byte 2 gets a value from 0 to 254, since Random.Next excludes its upper
                        // bound. CheckInputReport later requires the reply to repeat this byte,
                        // which links the reply to this request.
                        SensorHubObject.DebugHidObject.OutputReportBuffer[2] = Convert.ToByte(random.Next(0, 255));

                        // Sends up to five times, stopping at the first accepted report.
                        for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                        {
                            returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                            if (returnCode)
                            {
                                break;
                            }
                        }

                        // The reply is fetched only if a send was accepted; otherwise returnCode
                        // is already false and the array stays zeroed.
                        if (returnCode)
                        {
                            // Reads with the same report ID placed in byte 0 of the request, so
                            // the header check compares like with like.
                            returnCode = RetrieveInputReport(debugHandle, MotionSensorCalibrationReportId);

                            if (returnCode)
                            {
                                // Reply layout: three 32-bit values at offsets 3, 7 and 11 (bytes
                                // 3–6, 7–10 and 11–14), stored in array indices 0, 1 and 2. Byte
                                // order is whatever ByteConverter.SmartToInt32 uses.
                                RawSensorValues[0] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 3);
                                RawSensorValues[1] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 7);
                                RawSensorValues[2] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 11);
                            }
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Get motion sensor offset values
        /// </summary>
        /// <param name="SensorType">The sensor type to get the offset data for</param>
        /// <param name="SensorOffsetValues">The output sensor offset values</param>
        /// <returns>The result of the operation</returns>
        public bool GetMotionSensorOffsetValues(PhysicalSensorType_t SensorType, int[] SensorOffsetValues)
        {
            // Same request-and-reply sequence as GetRawMotionSensorValues, with the offset query
            // in byte 1. The same length-3 rule and clearing apply, so a failed call returns false
            // with all three offsets zero.
            var returnCode = false;

            if (SensorOffsetValues.Length == 3)
            {
                // Zeroing here means callers can rely on the array content only when the method
                // returns true.
                Array.Clear(SensorOffsetValues, 0, SensorOffsetValues.Length);

                using (var debugHandle = SensorHubObject.GetDebugHandle())
                {
                    if (debugHandle != null)
                    {
                        // Report ID for motion sensor commands. The switch below picks the offset
                        // query for the requested sensor type.
                        SensorHubObject.DebugHidObject.OutputReportBuffer[0] = MotionSensorCalibrationReportId;

                        switch (SensorType)
                        {
                            case PhysicalSensorType_t.Accelerometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetAccelerometerOffsetValues);
                                break;
                            case PhysicalSensorType_t.Gyrometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetGyrometerOffsetValues);
                                break;
                            case PhysicalSensorType_t.Magnetometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetMagnetometerOffsetValues);
                                break;
                        }

                        var random = new Random();

                        // The random byte 2 again serves as the token that CheckInputReport
                        // expects the reply to repeat.
                        SensorHubObject.DebugHidObject.OutputReportBuffer[2] = Convert.ToByte(random.Next(0, 255));

                        // Up to five sends, ending at the first one the device accepts.
                        for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                        {
                            returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                            if (returnCode)
                            {
                                break;
                            }
                        }

                        if (returnCode)
                        {
                            // Retries the read itself up to five times, so one call can make up to
                            // five writes and five reads.
                            returnCode = RetrieveInputReport(debugHandle, MotionSensorCalibrationReportId);

                            if (returnCode)
                            {
                                // Offsets come from the same three 4-byte slots at offsets 3, 7
                                // and 11 that SetMotionSensorOffsetValues fills when writing them.
                                SensorOffsetValues[0] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 3);
                                SensorOffsetValues[1] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 7);
                                SensorOffsetValues[2] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 11);
                            }
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Get motion sensor sensitivity values
        /// </summary>
        /// <param name="SensorType">The sensor type to get the sensitivity data for</param>
        /// <param name="SensorSensitivityValues">The output sensor sensitivity values</param>
        /// <returns>The result of the operation</returns>
        public bool GetMotionSensorSensitivityValues(PhysicalSensorType_t SensorType, int[] SensorSensitivityValues)
        {
            // Follows the raw and offset queries step for step, only with the sensitivity query in
            // byte 1. Non-three-element arrays return false untouched, and any later failure
            // leaves zeros.
            var returnCode = false;

            if (SensorSensitivityValues.Length == 3)
            {
                // Cleared before the handle is opened, so even a missing handle yields zeros.
                Array.Clear(SensorSensitivityValues, 0, SensorSensitivityValues.Length);

                using (var debugHandle = SensorHubObject.GetDebugHandle())
                {
                    if (debugHandle != null)
                    {
                        // Report ID for motion sensor commands. The switch picks the sensitivity
                        // query for the given sensor.
                        SensorHubObject.DebugHidObject.OutputReportBuffer[0] = MotionSensorCalibrationReportId;

                        switch (SensorType)
                        {
                            case PhysicalSensorType_t.Accelerometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetAccelerometerSensitivityValues);
                                break;
                            case PhysicalSensorType_t.Gyrometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetGyrometerSensitivityValues);
                                break;
                            case PhysicalSensorType_t.Magnetometer:
                                SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetMagnetometerSensitivityValues);
                                break;
                        }

                        var random = new Random();

                        // Echo token for this request, checked in RetrieveInputReport against byte
                        // 2 of the reply.
                        SensorHubObject.DebugHidObject.OutputReportBuffer[2] = Convert.ToByte(random.Next(0, 255));

                        // Up to five sends, ending at the first one accepted.
                        for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                        {
                            returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                            if (returnCode)
                            {
                                break;
                            }
                        }

                        if (returnCode)
                        {
                            // Reads the reply and accepts it only if its header matches this
                            // request.
                            returnCode = RetrieveInputReport(debugHandle, MotionSensorCalibrationReportId);

                            if (returnCode)
                            {
                                // Sensitivities arrive in the same three 4-byte slots at offsets
                                // 3, 7 and 11 as the raw and offset values.
                                SensorSensitivityValues[0] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 3);
                                SensorSensitivityValues[1] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 7);
                                SensorSensitivityValues[2] = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 11);
                            }
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Get motion sensor orientation
        /// </summary>
        /// <param name="SensorType">The sensor type to check the orientation for</param>
        /// <param name="SensorOrientation">The output sensor orientation</param>
        /// <returns>The result of the operation</returns>
        public bool GetMotionSensorOrientation(PhysicalSensorType_t SensorType, ref SensorOrientation_t SensorOrientation)
        {
            // Orientation has no array to validate, so the only failures are a missing handle,
            // rejected sends, or no matching reply.
            var returnCode = false;

            // Set before any I/O, so every failure returns Unknown (0) alongside false.
            SensorOrientation = SensorOrientation_t.Unknown;

            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                if (debugHandle != null)
                {
                    // Byte 0 selects the motion sensor report; the switch picks the orientation
                    // query for the given sensor.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = MotionSensorCalibrationReportId;

                    switch (SensorType)
                    {
                        case PhysicalSensorType_t.Accelerometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetAccelerometerOrientation);
                            break;
                        case PhysicalSensorType_t.Gyrometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetGyrometerOrientation);
                            break;
                        case PhysicalSensorType_t.Magnetometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.GetMagnetometerOrientation);
                            break;
                    }

                    var random = new Random();

                    // Random echo token in byte 2, matched against the reply by CheckInputReport.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[2] = Convert.ToByte(random.Next(0, 255));

                    // Up to five sends, ending at the first accepted one.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        if (returnCode)
                        {
                            break;
                        }
                    }

                    if (returnCode)
                    {
                        // Up to five reads; only a reply whose header matches is decoded below.
                        returnCode = RetrieveInputReport(debugHandle, MotionSensorCalibrationReportId);

                        if (returnCode)
                        {
                            // One 32-bit value at offset 3 is cast to SensorOrientation_t; for
                            // example, 0x654 becomes LMN_000. A value that matches no member still
                            // casts without error, so callers can receive an unnamed orientation.
                            SensorOrientation = (SensorOrientation_t)ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 3);
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Set motion sensor offset values
        /// </summary>
        /// <param name="SensorType">The sensor type to check the offset for</param>
        /// <param name="SensorOffsetValues">The input sensor offset values</param>
        /// <returns>The result of the operation</returns>
        public bool SetMotionSensorOffsetValues(PhysicalSensorType_t SensorType, int[] SensorOffsetValues)
        {
            // Write-only: true means the output report was accepted, and no reply is read or
            // checked. There is no length check, so an array with fewer than three elements throws
            // IndexOutOfRangeException once a handle is open, and extra elements are ignored.
            var returnCode = false;

            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                if (debugHandle != null)
                {
                    // Byte 0 selects the motion sensor report; the switch picks the set-offset
                    // command for the given sensor.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = MotionSensorCalibrationReportId;
                    
                    switch (SensorType)
                    {
                        case PhysicalSensorType_t.Accelerometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.SetAccelerometerOffsetValues);
                            break;
                        case PhysicalSensorType_t.Gyrometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.SetGyrometerOffsetValues);
                            break;
                        case PhysicalSensorType_t.Magnetometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.SetMagnetometerOffsetValues);
                            break;
                    }

                    // Each value is converted with ByteConverter.SmartGetBytes, and four bytes are
                    // copied into the 4-byte slots at offsets 3, 7 and 11, the slots the get
                    // methods read from.
                    var byteArray = ByteConverter.SmartGetBytes(SensorOffsetValues[0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 3, 4);

                    byteArray = ByteConverter.SmartGetBytes(SensorOffsetValues[1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 7, 4);

                    byteArray = ByteConverter.SmartGetBytes(SensorOffsetValues[2]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 11, 4);

                    // Up to five sends, stopping at the first the device accepts. With no reply
                    // check, this acceptance is the whole result.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        if (returnCode)
                        {
                            break;
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Set motion sensor orientation
        /// </summary>
        /// <param name="SensorType">The sensor type to set the orientation for</param>
        /// <param name="SensorOrientation">The input sensor orientation</param>
        /// <returns>The result of the operation</returns>
        public bool SetMotionSensorOrientation(PhysicalSensorType_t SensorType, SensorOrientation_t SensorOrientation)
        {
            // Sends the orientation's numeric value as one 32-bit field at offset 3, where
            // GetMotionSensorOrientation reads it back. No reply is read, so true only means the
            // report was accepted.
            var returnCode = false;

            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                if (debugHandle != null)
                {
                    // Byte 0 selects the motion sensor report; the switch picks the
                    // set-orientation command for the given sensor.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = MotionSensorCalibrationReportId;

                    switch (SensorType)
                    {
                        case PhysicalSensorType_t.Accelerometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.SetAccelerometerOrientation);
                            break;
                        case PhysicalSensorType_t.Gyrometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.SetGyrometerOrientation);
                            break;
                        case PhysicalSensorType_t.Magnetometer:
                            SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(MotionSensorCalibrationCommand_t.SetMagnetometerOrientation);
                            break;
                    }

                    // Convert.ToInt32 yields the enum's underlying value; for example, LMN_100
                    // gives 0x214 (532), and Unknown gives 0.
                    var byteArray = ByteConverter.SmartGetBytes(Convert.ToInt32(SensorOrientation));
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 3, 4);

                    // Up to five sends, stopping at the first accepted one.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        if (returnCode)
                        {
                            break;
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Set light sensor calibration values
        /// </summary>
        /// <param name="LightSensorCoefficient">The light sensor coefficient</param>
        /// <param name="AlrCurve">The ambient light response curve</param>
        /// <returns>The result of the operation</returns>
        public bool SetLightSensorCalibrationValues(uint LightSensorCoefficient, ushort[][] AlrCurve)
        {
            // Expects AlrCurve to have at least 10 rows of at least 2 entries. Once a handle is
            // open, a shorter array throws IndexOutOfRangeException and a null one throws
            // NullReferenceException. No reply is read afterwards.
            var returnCode = false;

            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                if (debugHandle != null)
                {
                    // Byte 0 selects the light sensor report and byte 1 the set-by-coefficient
                    // command.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = LightSensorCalibrationReportId;
                    SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(LightSensorCalibrationCommand_t.SetLightSensorCalibrationValuesViaCoefficient);

                    // The coefficient occupies bytes 3–6. The curve follows as 16-bit values, with
                    // row i, column j at offset 7 + 4i + 2j; row 9, column 1 lands at 45–46, so
                    // the report buffer must hold at least 47 bytes.
                    var byteArray = ByteConverter.SmartGetBytes(LightSensorCoefficient);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 3, 4);

                    // Row 0 fills bytes 7–10; each later row moves 4 bytes further on.
                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[0][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 7, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[0][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 9, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[1][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 11, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[1][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 13, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[2][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 15, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[2][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 17, 2);

                    // Row 3: 7 + 4×3 = 19 for column 0 and 21 for column 1.
                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[3][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 19, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[3][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 21, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[4][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 23, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[4][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 25, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[5][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 27, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[5][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 29, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[6][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 31, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[6][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 33, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[7][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 35, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[7][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 37, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[8][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 39, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[8][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 41, 2);

                    // Last row, row 9: 7 + 36 = 43 for column 0 and 45 for column 1.
                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[9][0]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 43, 2);

                    byteArray = ByteConverter.SmartGetBytes(AlrCurve[9][1]);
                    Array.Copy(byteArray, 0, SensorHubObject.DebugHidObject.OutputReportBuffer, 45, 2);

                    // Up to five sends. The 500 ms pause follows every attempt, successful or not,
                    // so a first-try success takes about half a second and five failures about 2.5
                    // seconds.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        //Give the firmware time to process the request
                        System.Threading.Thread.Sleep(500);

                        // Checked after the pause, so even an accepted report waits before the
                        // method returns.
                        if (returnCode)
                        {
                            break;
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Get light sensor calibration values
        /// </summary>
        /// <param name="LightSensorCoefficient">The outputs light sensor coefficient</param>
        /// <param name="AlrCurve">The output ambient light response curve</param>
        /// <returns>The result of the operation</returns>
        public bool GetLightSensorCalibrationValues(ref uint LightSensorCoefficient, ushort[][] AlrCurve)
        {
            // Fails with false if no handle opens, every send fails, or no matching reply arrives.
            var returnCode = false;
            // Zeroed first so a failure returns 0. AlrCurve is written only on success, so after a
            // failure it keeps whatever the caller put in it.
            LightSensorCoefficient = 0;

            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                if (debugHandle != null)
                {
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = LightSensorCalibrationReportId;
                    // Byte 0 selects the light sensor report and byte 1 the calibration query.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(LightSensorCalibrationCommand_t.GetLightSensorCalibrationValues);

                    // Up to five sends, stopping at the first accepted one.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        if (returnCode)
                        {
                            break;
                        }
                    }

                    if (returnCode)
                    {
                        // Up to five reads; only a reply whose header matches the request is
                        // decoded.
                        returnCode = RetrieveInputReport(debugHandle, LightSensorCalibrationReportId);

                        if (returnCode)
                        {
                            // The reply uses the layout SetLightSensorCalibrationValues writes:
                            // the coefficient at bytes 3–6, then curve entries at 7 + 4i + 2j.
                            LightSensorCoefficient = ByteConverter.SmartToUInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 3);
                            // AlrCurve must already be allocated as 10 rows of at least 2 entries.
                            // Rows are filled in place rather than replaced, and a shorter array
                            // throws IndexOutOfRangeException.
                            AlrCurve[0][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 7);
                            AlrCurve[0][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 9);
                            AlrCurve[1][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 11);
                            AlrCurve[1][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 13);
                            AlrCurve[2][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 15);
                            AlrCurve[2][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 17);
                            AlrCurve[3][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 19);
                            AlrCurve[3][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 21);
                            AlrCurve[4][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 23);
                            AlrCurve[4][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 25);
                            AlrCurve[5][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 27);
                            AlrCurve[5][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 29);
                            AlrCurve[6][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 31);
                            AlrCurve[6][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 33);
                            AlrCurve[7][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 35);
                            AlrCurve[7][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 37);
                            AlrCurve[8][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 39);
                            AlrCurve[8][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 41);
                            AlrCurve[9][0] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 43);
                            // Row 9, column 1 at offset 7 + 36 + 2 = 45, the last field the reply
                            // carries.
                            AlrCurve[9][1] = ByteConverter.SmartToUInt16(SensorHubObject.DebugHidObject.InputReportBuffer, 45);
                        }
                    }
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Get raw light sensor value
        /// </summary>
        /// <param name="RawLightSensorValue">The output raw light sensor value</param>
        /// <returns>The result of the operation</returns>
        public bool GetRawLightSensorValue(ref int RawLightSensorValue)
        {
            // Same send-then-read flow as the other light sensor query, returning false if the
            // handle, send or matching read fails.
            var returnCode = false;
            // Zeroed first so a failure returns 0 alongside false.
            RawLightSensorValue = 0;

            using (var debugHandle = SensorHubObject.GetDebugHandle())
            {
                if (debugHandle != null)
                {
                    SensorHubObject.DebugHidObject.OutputReportBuffer[0] = LightSensorCalibrationReportId;
                    // Byte 0 selects the light sensor report and byte 1 the raw-reading query.
                    SensorHubObject.DebugHidObject.OutputReportBuffer[1] = Convert.ToByte(LightSensorCalibrationCommand_t.GetRawLightSensorValue);

                    // Up to five sends, ending at the first accepted one.
                    for (ushort count = 0; count < TotalNumberOfAttempts; count++)
                    {
                        returnCode = NativeHidClass.HidD_SetOutputReport(debugHandle, SensorHubObject.DebugHidObject.OutputReportBuffer, SensorHubObject.DebugHidObject.OutputReportBuffer.Length);

                        if (returnCode)
                        {
                            break;
                        }
                    }

                    if (returnCode)
                    {
                        // Up to five reads; only a reply with a matching header is decoded.
                        returnCode = RetrieveInputReport(debugHandle, LightSensorCalibrationReportId);

                        if (returnCode)
                        {
                            // The raw reading is a single 32-bit value at offset 3, read with the
                            // same converter as the motion sensor values.
                            RawLightSensorValue = ByteConverter.SmartToInt32(SensorHubObject.DebugHidObject.InputReportBuffer, 3);
                        }
                    }
                }
            }

            return returnCode;
        }
    }
}
