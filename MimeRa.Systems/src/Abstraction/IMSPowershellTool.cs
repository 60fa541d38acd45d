/*
 * Tool contract that writes a CMSL install call into a StringWriter and returns a flag.
 */
namespace MimeRa.Systems.Abstraction
{
    public interface IMSPowershellTool : ITool
    {
        bool GetCMSLInstallCall(bool bRunPrePowerShellScript, StringWriter sw);
    }
}
