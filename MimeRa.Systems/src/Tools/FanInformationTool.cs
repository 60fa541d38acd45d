/*
 * Reads fan error logs through PrivateWMI and turns them into text for the tool result. Run calls
 * Collect90BFanErrors, which checks the manufacturer through Util.IsHPComputer and then queries
 * fan numbers 1 to 3 in turn. For each fan it decodes the returned byte buffer into time-stamped
 * logs of target and actual RPM, with a status message built by GetErrorMessage. Per-fan notices
 * are written first, and the decoded tables for all fans follow after the loop, ending with
 * "Finished.". CollectFanStatus sends three status subcommands through the same WMI call and
 * prints their bytes.
 */
using MimeRa.Systems.Abstraction;
using MimeRa.Systems.Utils;
using Microsoft.Extensions.Logging;

namespace MimeRa.Systems.Tools;

public class FanInformationTool : BaseTool, IFanInformationTool, IDisposable
{
    #region Member Variables
    /// <summary>
    /// Fan numbers 1 through MAX_FANS are each queried with one WMI call.
    /// </summary>
    private const int MAX_FANS = 3;
    /// <summary>
    /// The error buffer has a two-byte header holding the log count and the readings per log. Each
    /// log then has a three-byte time, a four-byte date and a run of three-byte readings (status,
    /// raw target, raw actual).
    /// </summary>
    private const int HEADER_SIZE = 2;
    private const int TIMESTAMP_SIZE = 3;
    private const int DATESTAMP_SIZE = 4;
    private const int LOG_READING_SIZE = 3;
    /// <summary>
    /// Divided by the one-byte raw reading to give RPM, so a raw value of 0xF0 (240) gives 1024
    /// RPM; a raw value of zero is reported as zero RPM.
    /// </summary>
    private const uint RPM_CONVERSION_FACTOR = 245760;

    /// <summary>
    /// Status bits tested by GetErrorMessage; a single reading can carry any mix of them.
    /// </summary>
    private const uint FSM_FAN_ON_TA_STALL = 0x01;
    private const uint FSM_FAN_ON_TA_NOT_REACH_TARGET_SPEED = 0x02;
    private const uint FSM_FAN_ON_TB_STALL = 0x04;
    private const uint FSM_FAN_ON_TB_NOT_REACH_TARGET_SPEED = 0x08;

    public string? BatchId { get; set; }
    #endregion

    #region Constructor and Destructor

    /// <summary>
    /// Initialize a new instance of FanInformationTool class with required interface parameters
    /// </summary>
    /// <param name="toolResult">IToolResult</param>
    public FanInformationTool(IToolResult toolResult, ILogger<FanInformationTool> logger) : base("Fan", toolResult) 
    { 
        ExtractFiles();
        IsHPSpecific = true;
    }
    /// <summary>
    /// Clears the extracted tool files
    /// </summary>
    public void Dispose()
    {
        ClearExtractFiles();
    }
    #endregion

    #region Implementation
    public override IToolResult Run()
    {
        try
        {
            // Collect90BFanErrors writes its own exception messages into the text it returns, so
            // this catch only records what is thrown outside its try block.
            Log.WriteLine(Collect90BFanErrors());
        }
        catch (Exception ex)
        {
            Log.WriteLine(ex);
        }

        // The result is the whole accumulated Log text, including anything written before this
        // run.
        toolResult.Result = Log.ToString();
        return toolResult;
    }

    private string Collect90BFanErrors()
    {
        StringWriter strWriter = new StringWriter();

        try
        {
            (bool isHpPc, string missMatchedManufacturer) = Util.IsHPComputer(Log);
            // On another manufacturer the mismatch message goes straight to Log and an empty
            // string is returned, so Run adds only a blank line.
            if (isHpPc)
            {
                PrivateWMI getFanError = new PrivateWMI();
                uint instance = 1;
                uint commandType = PrivateWMI.FanErrorCommandType;
                // Both buffers are sized from the FanErrorIndex entry of PvtReadTypes and are
                // reused for every fan.
                byte[] inputData = new byte[PrivateWMI.PvtReadTypes[PrivateWMI.FanErrorIndex].insize];
                byte[] outputData = new byte[PrivateWMI.PvtReadTypes[PrivateWMI.FanErrorIndex].outsize];
                string? outDataSize = null;
                uint maxLogs = 0, maxLogReadings = 0;

                StringWriter subLog = new StringWriter();
                for (int fanId = 1; fanId <= MAX_FANS; fanId++)
                {
                    // Only byte 0 is set, to the fan number; the rest of the input stays zero from
                    // allocation.
                    inputData[0] = Convert.ToByte(fanId);

                    uint rc = getFanError.ExecuteMethod(instance, commandType, inputData, ref outputData, out outDataSize);
                    // A nonzero return code stops the remaining fans, but tables already decoded
                    // for earlier fans are still printed after the loop.
                    if (rc != 0)
                    {
                        strWriter.WriteLine("Error: " + rc.ToString() + " - " + PrivateWMI.GetErrorCode(rc));
                        break;
                    }
                    else
                    {
                        // Header byte 0 is the number of logs and byte 1 is the number of readings
                        // in each log.
                        maxLogs = outputData[0];
                        if (maxLogs == 0)
                            strWriter.WriteLine("No fan error logs found for fan #" + fanId.ToString());
                        else
                        {
                            maxLogReadings = outputData[1];
                            if (maxLogReadings == 0)
                                strWriter.WriteLine("No fan error readings found for fan #" + fanId.ToString());
                        }

                        // Go to beginning of fan logs.
                        int nIndex = HEADER_SIZE;

                        // With zero logs this loop is skipped. With zero readings, only each log's
                        // time, date and column header are printed.
                        for (int logIndex = 1; logIndex <= maxLogs; logIndex++)
                        {
                            // Time bytes print as unpadded hex joined by colons, e.g. 0x0E, 0x1E,
                            // 0x05 gives "E:1E:5".
                            subLog.Write($"{outputData[nIndex]:X}:{outputData[nIndex + 1]:X}:{outputData[nIndex + TIMESTAMP_SIZE - 1]:X} ");
                            nIndex += TIMESTAMP_SIZE;
                            // Date bytes print as b0-b1- followed by b3 then b2, e.g. 0x0C, 0x1F,
                            // 0xE7, 0x07 gives "C-1F-7E7".
                            subLog.WriteLine($"{outputData[nIndex]:X}-{outputData[nIndex + 1]:X}-{outputData[nIndex + DATESTAMP_SIZE - 1]:X}{outputData[nIndex + TIMESTAMP_SIZE - 1]:X}");
                            nIndex += DATESTAMP_SIZE;
                            subLog.WriteLine("TargetTachRPM    ActualTachRPM    Message");

                            // A reading whose status byte is zero ends that log early, and nIndex
                            // is then advanced past the unused readings.
                            for (int fanLogIndex = 0; fanLogIndex < maxLogReadings; fanLogIndex++)
                            {
                                if (outputData[nIndex] == 0)
                                {
                                    // Example: with 5 readings per log and a zero status at
                                    // fanLogIndex 2, nIndex moves 3 × 3 = 9 bytes. This skips the
                                    // zero reading and the two after it, landing on the next log's
                                    // time.
                                    nIndex += (int)(maxLogReadings - fanLogIndex) * LOG_READING_SIZE;
                                    break;
                                }
                                else
                                {
                                    string sError = GetErrorMessage(outputData[nIndex]);
                                    // A raw value of zero is mapped to 0 instead of dividing by
                                    // it; raw 0x3C (60) gives 245760 / 60 = 4096 RPM.
                                    uint targetSpeed = outputData[nIndex + 1] == 0 ? 0 : RPM_CONVERSION_FACTOR / outputData[nIndex + 1];
                                    uint actualSpeed = outputData[nIndex + LOG_READING_SIZE - 1] == 0 ? 0 : RPM_CONVERSION_FACTOR / outputData[nIndex + LOG_READING_SIZE - 1];

                                    // Only the actual speed is clamped: 0x3C8 (968) RPM or less
                                    // becomes 0. Raw values 254 and 255 (967 and 963 RPM)
                                    // therefore report 0.
                                    if (actualSpeed <= 0x3c8)
                                        actualSpeed = 0;

                                    // Speeds are left-aligned in 17-character columns, followed by
                                    // the message and the status byte in decimal.
                                    subLog.WriteLine($"{targetSpeed,-17}{actualSpeed,-17}{sError}({outputData[nIndex]})");
                                    nIndex += LOG_READING_SIZE;
                                }
                            }
                        }
                    }
                }

                // The tables for all fans appear together, after every per-fan notice and any
                // error line.
                strWriter.WriteLine(subLog.ToString());
                strWriter.WriteLine("Finished.");
            }
            else
                Log.Write(missMatchedManufacturer);
        }
        catch (Exception ex)
        {
            strWriter.WriteLine(ex.Message);
        }
        return strWriter.ToString();
    }

    /// <summary>
    /// Builds the message by appending a sentence for each set bit in a fixed order, e.g. 0x05
    /// gives "Fan A stall. Fan B stall. ". A status with none of the four bits set yields an empty
    /// string, so only the decimal status is shown.
    /// </summary>
    private string GetErrorMessage(uint error)
    {
        string sError = string.Empty;
        if ((error & FSM_FAN_ON_TA_STALL) != 0) sError = sError + "Fan A stall. ";
        if ((error & FSM_FAN_ON_TA_NOT_REACH_TARGET_SPEED) != 0) sError = sError + "Fan A did not reach target speed. ";
        if ((error & FSM_FAN_ON_TB_STALL) != 0) sError = sError + "Fan B stall. ";
        if ((error & FSM_FAN_ON_TB_NOT_REACH_TARGET_SPEED) != 0) sError = sError + "Fan B did not reach target speed. ";
        return sError;
    }

    /// <summary>
    /// Sends subcommand codes 3, 7 and 8 in inData[0] through the FanStatusGetType command. Buffers
    /// are sized from the PvtReadTypes entry at that same index, and outData is reused for all
    /// three calls.
    /// </summary>
    private string CollectFanStatus()
    {
        StringWriter strWriter = new StringWriter();

        try
        {
            PrivateWMI getFanStatus = new PrivateWMI();
            uint instance = 1;

            uint cmdType = PrivateWMI.FanStatusGetType;
            byte[] inData = new byte[PrivateWMI.PvtReadTypes[(int)PrivateWMI.FanStatusGetType].insize];
            byte[] outData = new byte[PrivateWMI.PvtReadTypes[(int)PrivateWMI.FanStatusGetType].outsize];
            string? outDataSize = null;
            uint outIterations = 0;
            uint cmdGetNumberFans = 3, cmdGetFansTach = 7,
                    cmdGetFanSpeeds = 8;

            StringWriter subLog = new StringWriter();

            inData[0] = Convert.ToByte(cmdGetNumberFans);
            getFanStatus.ExecuteMethod(instance, cmdType, inData, ref outData, out outDataSize);
            // Byte 0 is taken as a count, and bytes 1 through that count are printed as speeds;
            // e.g. a count of 2 prints bytes 1 and 2.
            outIterations = outData[0];
            if (outIterations != 0)
            {
                uint outLogIndex = outData[1];
                for (int i = 1; i <= outIterations; i++)
                {
                    uint fanSpeed = outData[i];
                    subLog.WriteLine(string.Format("Fan{0:##} Speed:{1} RPM", i, fanSpeed));
                }
            }

            // For the tach and target subcommands, every byte after the first is printed, whatever
            // the buffer holds.
            inData[0] = Convert.ToByte(cmdGetFansTach);
            getFanStatus.ExecuteMethod(instance, cmdType, inData, ref outData, out outDataSize);
            subLog.WriteLine("Get Fan Tach Speeds Data");
            for (int i = 1; i < outData.Length; i++)
            {
                uint fanSpeed = outData[i];
                subLog.WriteLine(string.Format("i{0:##} Data:{1} ", i, fanSpeed));
            }

            inData[0] = Convert.ToByte(cmdGetFanSpeeds);
            getFanStatus.ExecuteMethod(instance, cmdType, inData, ref outData, out outDataSize);
            subLog.WriteLine("Get Fan Target Tach Speeds Data");
            for (int i = 1; i < outData.Length; i++)
            {
                uint fanSpeed = outData[i];
                subLog.WriteLine(string.Format("i{0:##} Data:{1} ", i, fanSpeed));
            }
            strWriter.WriteLine(subLog.ToString());
            strWriter.WriteLine("Finished.");
        }
        catch (Exception ex)
        {
            strWriter.WriteLine(ex.Message);
        }
        return strWriter.ToString();
    }
    #endregion
}
