using System.Linq;
using System.Text;
using WindowsDeviceManager.Api;

namespace WindowsDeviceManager.ValueConverters {
    /// <summary>
    /// DEVPROP_TYPE_STRING_LIST: UTF-16 strings, each ending in a zero character, and one more
    /// zero character after the last.
    /// </summary>
    public sealed class StringListValueConverter : IValueConverter<string[]> {
        public string[] BufferToValue(Buffer buffer) {
            return Encoding.Unicode.GetString(buffer.Bytes).Split('\0', System.StringSplitOptions.RemoveEmptyEntries);
        }

        public Buffer ValueToBuffer(string[] value) {
            return new Buffer(Encoding.Unicode.GetBytes(string.Concat(value.Select(s => s + "\0")) + "\0"));
        }

        object IValueConverter.BufferToObject(Buffer buffer) {
            return BufferToValue(buffer);
        }
    }
}
