using System.Text;
using WindowsDeviceManager.Api;

namespace WindowsDeviceManager.ValueConverters {
    /// <summary>
    /// DEVPROP_TYPE_STRING: UTF-16 text ending in one zero character.
    /// </summary>
    public sealed class StringValueConverter : IValueConverter<string> {
        public string BufferToValue(Buffer buffer) {
            return Encoding.Unicode.GetString(buffer.Bytes).Split('\0')[0];
        }

        public Buffer ValueToBuffer(string value) {
            return new Buffer(Encoding.Unicode.GetBytes(value + "\0"));
        }

        object IValueConverter.BufferToObject(Buffer buffer) {
            return BufferToValue(buffer);
        }
    }
}
