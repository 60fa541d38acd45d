/*
 * Pairs a label shown to the user with its value text.
 */
namespace MimeRa.Systems.Common
{
    public class PropertyValueInfoDto
    {
        public string DisplayText
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }
    }
}
