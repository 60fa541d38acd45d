namespace WindowsDeviceManager.Api {
    /// <summary>
    /// Raw bytes of a device property, as the configuration manager returns them.
    /// </summary>
    public sealed class Buffer {
        public Buffer(byte[] bytes) {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }
}
