/*
 * Declares a typed converter that turns a Buffer into a TValue and back, extending the non-generic
 * IValueConverter.
 */
using WindowsDeviceManager.Api;

namespace WindowsDeviceManager.ValueConverters {
    public interface IValueConverter<TValue> : IValueConverter {
        TValue BufferToValue(Buffer buffer);
        Buffer ValueToBuffer(TValue value);
    }
}
