/*
 * Groups a numeric command value and name with an array of PvtCmdType entries.
 */
namespace MimeRa.Systems.Utils
{
    public class PvtCommand
    {
        public string name;
        public uint value;
        public PvtCmdType[] types;

        public PvtCommand(uint cmdvalue, string cmdname, PvtCmdType[] cmdtypes)
        {
            value = cmdvalue;
            name = cmdname;
            types = cmdtypes;
        }
    }
}
