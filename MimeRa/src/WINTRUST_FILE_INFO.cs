using System;
using System.Runtime.InteropServices;

namespace MimeRa
{
    /// <summary>
    /// InteropServices WintrustFileInfo
    /// </summary>
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        /// <summary>
        /// Size of this structure in bytes.
        /// </summary>
        public UInt32 cbStruct;

        /// <summary>
        /// The full, absolute path to the file to be verified.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;

        /// <summary>
        /// Optional handle to the open file.
        /// </summary>
        public IntPtr hFile;

        /// <summary>
        /// Optional pointer to the subject type Guid.
        /// </summary>
        public IntPtr pgKnownSubject;

        /// <summary>
        /// Constructor which sets the values of the necessary member variable based on
        /// on the passed fileName and subject parameters.
        /// </summary>
        /// <param name="fileName">File name including absolute path to validate.</param>
        /// <param name="subject">Subject Guid</param>
        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // Set to the marshaled size of this struct, which the native side reads to tell which
            // layout it was given.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

            pcwszFilePath = fileName;

            // Unmanaged memory is allocated only for a non-empty subject, and Dispose frees only
            // that case.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }
            // No open handle is supplied, so the path alone identifies the file.
            hFile = IntPtr.Zero;
        }

        /// <summary>
        /// Dispose object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispos eobjects within structure.
        /// </summary>
        /// <param name="disposing">bool of whether or not object is being disposed.</param>
        private void Dispose(bool disposing)
        {
            // A zero pointer means nothing was allocated, so Dispose is then a no-op.
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }
}
