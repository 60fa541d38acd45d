using WindowsDeviceManager.Api;

namespace WindowsDeviceManager.ValueConverters {
    /// <summary>
    /// Decodes a property buffer into a value of the converter's type, returned untyped.
    /// </summary>
    public interface IValueConverter {
        object BufferToObject(Buffer buffer);
    }
}
