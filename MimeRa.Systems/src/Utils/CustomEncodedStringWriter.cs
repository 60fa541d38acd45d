/*
 * A StringWriter that fills the caller's StringBuilder but reports the Encoding passed in, so code
 * that reads Encoding sees that value instead of UTF-16.
 */
using System.IO;
using System.Text;

namespace MimeRa.Systems.Utils
{
    public class CustomEncodedStringWriter : StringWriter
    {
        private readonly Encoding encoding;

        public CustomEncodedStringWriter(StringBuilder builder, Encoding encoding)
        : base(builder)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get
            {
                return this.encoding;
            }
        }
    }
} 
