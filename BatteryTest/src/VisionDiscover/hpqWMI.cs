using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace VisionDiscover
{
    /// <summary>
    /// Compiled from:
    /// https://psref.lenovo.com/syspool/Doc/datasheet/V530-15IDC-V530-15ICB.pdf
    /// </summary>
    public static class hpqWMI
    {
        /// <summary>
        /// Sends a command to the HP BIOS WMI interface and returns the data it hands back. An empty list is returned when the call fails or when no data is expected.
        /// </summary>
        /// <param name="command">Value written into the WMI <c>Command</c> field.</param>
        /// <param name="commandtype">Byte written into the WMI <c>CommandType</c> field.</param>
        /// <param name="input">Input bytes, passed to the BIOS as they are.</param>
        /// <param name="outputsize">Name of the WMI method to call, which sets the size of the returned buffer.</param>
        public static List<byte> executeCommand(Command command, byte commandtype, List<byte> input, ReturnSize outputsize)
        {
            // Every failure, including a failed sign check, ends in an empty list rather than an
            // exception.
            ManagementObjectSearcher moSearcher = null;
            ManagementObjectCollection results = null;
            ManagementClass mcBios = null;
            try
            {
                // Get the WMI class/object management
                ManagementScope scope = new ManagementScope(@"root\wmi");
                scope.Connect();
                ObjectQuery oQuery = new WqlObjectQuery(@"SELECT * FROM hpqBIntM");
                moSearcher = new ManagementObjectSearcher(scope, oQuery);
                ManagementObject[] managementInstances = new ManagementObject[1];
                results = moSearcher.Get();
                results.CopyTo(managementInstances, 0);
                // Only the first hpqBIntM instance is used. With no instance the slot stays null,
                // the next line throws, and the catch below turns that into an empty list.
                ManagementObject hpWMICustomClassInstance = managementInstances[0];
                // The enum name, not its number, is the WMI method invoked, so each ReturnSize
                // member name must match a method on hpqBIntM exactly; renaming a member breaks
                // the call.
                ManagementBaseObject methodParameters = hpWMICustomClassInstance.GetMethodParameters(outputsize.ToString());
                mcBios = new ManagementClass(
                   @"root\wmi", "hpqBDataIn", null);
                ManagementObject mFirmwarePacket = mcBios.CreateInstance();
                // Fill with command characteristics
                mFirmwarePacket["Active"] = true;
                mFirmwarePacket["Command"] = command;
                mFirmwarePacket["CommandType"] = commandtype;
                // Fill with given data
                mFirmwarePacket["hpqBData"] = input.ToArray();
                // Fill with HP BIOS specific data
                mFirmwarePacket["Sign"] = Encoding.ASCII.GetBytes("SECU");
                // Size must equal the length of hpqBData, so both are taken from the same list.
                mFirmwarePacket["Size"] = input.Count;//Whatever length of data is to be given (limit unknown - likely whatever the max memory for that BIOS / machine / minus the command parameters).
                // Finish assembling the call
                methodParameters["InData"] = mFirmwarePacket;
                // Execute call
                var result = (ManagementBaseObject)hpWMICustomClassInstance.InvokeMethod(outputsize.ToString(), methodParameters, null)["OutData"];
                byte[] success = Encoding.ASCII.GetBytes("PASS");
                // Requests are signed "SECU" and a good reply is signed "PASS". A mismatch is
                // thrown here but caught by the handler below, so callers see the same empty list
                // as for any other failure.
                if (!((byte[])result["Sign"]).SequenceEqual(success))
                {
                    throw new FailedWMICallException(command, commandtype, input, outputsize);
                }
                // For hpqBIOSInt0 the Data field is never read, so an empty list means either no
                // output or failure; callers cannot tell them apart.
                if (outputsize == ReturnSize.hpqBIOSInt0)
                {
                    return new List<byte>();//=>No return parameter expected
                }
                return new List<byte>((byte[])result["Data"]);
            }
            catch (Exception)
            {
                return new List<byte>();
            }
            finally
            {
                results?.Dispose();
                moSearcher?.Dispose();
                mcBios?.Dispose();
            }
        }//=>Don't use this for executing tasks that take longer than 1-2 seconds to complete. We don't know when the execution completes in that case.


        /// <summary>
        /// Returns the firmware's rwReturnCode and fills output with the reply data, or with an
        /// empty list for hpqBIOSInt0. This method does not check the reply sign. Any failure other
        /// than FailedWMICallException is rethrown as InvalidHpqWMINameSpaceException.
        /// </summary>
        public static UInt32 executeWithReturnCode(Command command, byte commandtype, List<byte> input, ReturnSize outputsize, out List<byte> output, string commandTarget = "WMI execution", UInt32 waitAfterExecution = 0)
        {
            byte[] success = Encoding.ASCII.GetBytes("SECU");
            ManagementObjectSearcher moSearcher = null;
            ManagementObjectCollection results = null;
            ManagementClass mcBios = null;
            try
            {
                // Get the WMI class/object management
                ObjectGetOptions options = new ObjectGetOptions();
                // A wait of 0 gives a zero timeout, and a wait of n gives an n-second timeout. For
                // example, a wait of 5 gives 00:00:05.
                options.Timeout = (waitAfterExecution == 0) ? new TimeSpan(0, 0, 0) : new TimeSpan(0, 0, (int)waitAfterExecution);
                options.UseAmendedQualifiers = true;
                ManagementScope scope = new ManagementScope(@"root\wmi");
                scope.Connect();
                ObjectQuery oQuery = new WqlObjectQuery(@"SELECT * FROM hpqBIntM");
                moSearcher = new ManagementObjectSearcher(scope, oQuery);
                ManagementObject[] managementInstances = new ManagementObject[1];
                results = moSearcher.Get();
                results.CopyTo(managementInstances, 0);
                ManagementObject hpWMICustomClassInstance = managementInstances[0];
                ManagementBaseObject methodParameters = hpWMICustomClassInstance.GetMethodParameters(outputsize.ToString());
                mcBios = new ManagementClass(
                   @"root\wmi", "hpqBDataIn", options);
                ManagementObject mFirmwarePacket = mcBios.CreateInstance();
                // Fill with command characteristics
                mFirmwarePacket["Active"] = true;
                mFirmwarePacket["Command"] = command;
                mFirmwarePacket["CommandType"] = commandtype;
                // Fill with given data
                mFirmwarePacket["hpqBData"] = input.ToArray();
                // Fill with HP BIOS specific data
                mFirmwarePacket["Sign"] = success;
                mFirmwarePacket["Size"] = input.Count;//Whatever length of data is to be given (limit unknown - likely whatever the max memory for that BIOS / machine / minus the command parameters).
                // Finish assembling the call
                methodParameters["InData"] = mFirmwarePacket;
                // Execute call
                var methodResult = hpWMICustomClassInstance.InvokeMethod(outputsize.ToString(), methodParameters, null);
                //Give the machine time to process anything it needs.
                WaitForEC(waitAfterExecution, commandTarget);
                // Read results
                var result = (ManagementBaseObject)methodResult["OutData"];
                // Unboxing needs the stored value to be exactly UInt32, or the cast throws and the
                // catch below reports it as InvalidHpqWMINameSpaceException.
                var returncode = (UInt32)result["rwReturnCode"];
                var signcode = (byte[])result["Sign"];
                if (outputsize == ReturnSize.hpqBIOSInt0)
                {
                    output = new List<byte>();//=>No return parameter expected
                }
                else
                {
                    output = new List<byte>((byte[])result["Data"]);
                }
                return returncode;
            }
            catch (FailedWMICallException e)
            {
                //We're able to apply the right error reasoning for this elsewhere, so pass it along as is.
                throw e;
            }
            catch (Exception)
            {
                // Any failure lands here, whether a missing class, a failed connect, a bad cast or
                // a missing method.
                throw new InvalidHpqWMINameSpaceException(command, commandtype, input, outputsize);
            }
            finally
            {
                results?.Dispose();
                moSearcher?.Dispose();
                mcBios?.Dispose();
            }
        }

        private static void WaitForEC(UInt32 secondsToWait, string item)
        {
            // A wait of 0 returns at once and prints nothing.
            if (secondsToWait == 0)
            {
                return;
            }
            // The deadline is fixed before the loop. A wait of 3 seconds polls every 100 ms until
            // now is past start + 3 s, so the total can run up to about 100 ms over.
            DateTime TimeToExitSpinCycle = DateTime.Now.AddSeconds(secondsToWait);
            Console.WriteLine($"Waiting {secondsToWait} seconds for {item} to be ready.");
            while (TimeToExitSpinCycle >= DateTime.Now)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("Wait complete. Continuing.");
        }

        #region Enumerators for writing commands to custom HP WMI classes
        /// <summary>
        /// Basic enumerator for the BIOS command
        /// </summary>
        public enum Command
        {
            /// <summary>
            /// Command to read data from a WMI call.
            /// </summary>
            Read = 1,
            /// <summary>
            /// Command to write data with a WMI call.
            /// </summary>
            Write = 2,
            UsbType = 131083
        }
        /// <summary>
        /// Only the names reach WMI. The numbers record the buffer size in bytes that each method
        /// returns.
        /// </summary>
        public enum ReturnSize//This informs the HP ECP what the size of the return buffer needs to be for storing the result of the instantiated command. Internal memory limitations determine the upper limit, and we need to send values corresponding to the size names.
        {
            hpqBIOSInt0 = 0, //No return value expected
            hpqBIOSInt4 = 4,
            hpqBIOSInt128 = 128,
            hpqBIOSInt1024 = 1024,
            hpqBIOSInt4096 = 4096, // Max value seen so far.
        }
        #endregion


        /// <summary>
        /// The message joins the call arguments with the input bytes shown in hex, as in
        /// "FailedWMICallException Read 1 01-0A hpqBIOSInt128".
        /// </summary>
        public class FailedWMICallException : Exception
        {
            public FailedWMICallException(Command command, byte commandtype, IList<byte> input, ReturnSize outputsize) : base("FailedWMICallException " + command.ToString() + " " + commandtype + " " + BitConverter.ToString(input.ToArray()) + " " + outputsize.ToString())
            {

            }
        }

        /// <summary>
        /// Uses the same message layout as FailedWMICallException, so both can be parsed the same
        /// way.
        /// </summary>
        public class InvalidHpqWMINameSpaceException : Exception
        {
            public InvalidHpqWMINameSpaceException(Command command, byte commandtype, IList<byte> input, ReturnSize outputsize) : base("InvalidHpqWMINameSpaceException " + command.ToString() + " " + commandtype + " " + BitConverter.ToString(input.ToArray()) + " " + outputsize.ToString())
            {

            }
        }
    }
}
