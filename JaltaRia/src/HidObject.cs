namespace JaltaRia
{
    /// <summary>
    /// Describes one HID collection of the sensor hub: its vendor and product ID, optionally the
    /// collection number (the "&amp;colNN" of its device path), and, once ManagedHidClass has
    /// opened it, its version number and report buffers sized to the collection's reports.
    /// </summary>
    public class HidObject
    {
        public HidObject(ushort vendorId, ushort productId)
        {
            VendorId = vendorId;
            ProductId = productId;
        }

        public ushort VendorId { get; private set; }

        public ushort ProductId { get; private set; }

        /// <summary>
        /// The device's version number (bcdDevice) as the last opened handle reported it.
        /// </summary>
        public short VersionNumber { get; internal set; }

        /// <summary>
        /// The collection number to open; only used when IsColumnNumberValid is true.
        /// </summary>
        public int ColumnNumber { get; set; }

        public bool IsColumnNumberValid { get; set; }

        /// <summary>
        /// Input report buffer, InputReportByteLength bytes long; null until a handle is opened.
        /// </summary>
        public byte[] InputReportBuffer { get; internal set; }

        /// <summary>
        /// Output report buffer, OutputReportByteLength bytes long; null until a handle is opened.
        /// </summary>
        public byte[] OutputReportBuffer { get; internal set; }
    }
}
