namespace WindowsDeviceManager {
    /// <summary>
    /// A decoded property value, typed by the kind of key and property type it was read with.
    /// </summary>
    public sealed class PropertyValue<TKey, TType> {
        public PropertyValue(object value) {
            Value = value;
        }

        public object Value { get; }
    }
}
