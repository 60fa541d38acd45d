/*
 * Holds one command type entry: a name plus input and output size values.
 */
namespace MimeRa.Systems.Utils
{
    public class PvtCmdType
    {
        public string name;
        public uint insize;
        public uint outsize;

        public PvtCmdType(string cmdname, uint inputsize, uint outputsize)
        {
            name = cmdname;
            insize = inputsize;
            outsize = outputsize;
        }
    }
}
