/*
 * Describes one query: a description, the scope it runs in, and the query text.
 */
namespace MimeRa.Systems.Common
{
    internal class ToolPropertyQueryDto
    {
        public string Description
        {
            get;
            set;
        }

        public string Scope
        {
            get;
            set;
        }

        public string Query
        {
            get;
            set;
        }
    }
}
