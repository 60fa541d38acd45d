using System;
using System.Runtime.InteropServices;

namespace MimeRa
{
    /// <summary>
    /// Checks an Authenticode signature on a file through WinVerifyTrust.
    /// </summary>
    class AuthenticodeTools
    {
        #region WinVerifyTrust Signature

        /// <summary>
        /// An application-defined function that performs a trust provider action. 
        /// The Trust Providers API is a set of functions that enable you to verify 
        /// and configure trust for certificates, catalogs, and other object types.
        /// </summary>
        /// <param name="hwnd">
        /// Specifies the handle of the window that should be the owner of any user interface 
        /// elements displayed by the provider. 
        /// If the user interface for this action only uses progress dialogs, 
        /// you can set this parameter to INVALID_HANDLE_VALUE. 
        /// </param>
        /// <param name="pgActionID">
        /// A pointer to the GUID that identifies the action to be performed. 
        /// The owner of the trust provider defines this GUID. 
        /// In addition, the provider writer defines the data structures to be passed 
        /// through the WinVerifyTrust function to the provider and defines what those 
        /// structures mean to the provider. The WinVerifyTrust function does not attempt 
        /// to interpret these items.
        /// </param>
        /// <param name="pWVTData">
        /// A pointer to a structure of type WINTRUST_DATA that WinVerifyTrust should pass to 
        /// the trust provider. This structure contains the data that is validated by the provider.
        /// </param>
        /// <returns>
        /// Value 							Meaning
        /// S_OK				 			Success
        /// TRUST_E_BAD_DIGEST				The digital signature of the object did not verify.
        /// TRUST_E_BASIC_CONSTRAINTS		A certificate's basic constraint extension has not been observed.
        /// TRUST_E_CERT_SIGNATURE			The digital signature of the object could not be verified.
        /// TRUST_E_CERTIFICATE_SIGNATURE	The digital signature of the object did not verify.
        /// TRUST_E_COUNTER_SIGNER			A certificate chain could not be built to a trusted root authority.
        /// TRUST_E_FAIL					Generic trust failure.
        /// TRUST_E_EXPLICIT_DISTRUST		The certificate was explicitly marked as untrusted by the user.
        /// TRUST_E_NO_SIGNER_CERT			The certificate for the signer of the message is invalid or not found.
        /// TRUST_E_SUBJECT_FORM_UNKNOWN	The subject form is not recognized.
        /// TRUST_E_SUBJECT_NOT_TRUSTED		The subject failed the specified verification action.
        /// TRUST_E_TIME_STAMP				The time stamp could not be validated.
        /// CERT_E_EXPIRED					A certificate in the chain has expired.
        /// CERT_E_CN_NO_MATCH				The signer's common name does not match the given subject name.

        /// CERT_E_PURPOSE					The certificate's purpose is invalid.
        /// CERT_E_WRONG_USAGE				The certificate is not valid for the requested usage.
        /// </returns>
        [DllImport("Wintrust.dll", SetLastError = false, PreserveSig = true)]
        private static extern UInt32 WinVerifyTrust(
            IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        #endregion

        #region P / Invoke

        //method wrapper
        private static UInt32 WinVerifyTrust(string fileName)
        {
            // Action GUID handed to WinVerifyTrust unchanged; the trust provider decides what
            // checks it implies.
            Guid actionID = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            // Starts as a non-zero value, so nothing reads as success until the native call
            // assigns a result.
            uint result = UInt32.MaxValue;
            // Guid.Empty means no subject buffer is allocated inside the file info.
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, System.Guid.Empty))
            {
                using (UnmanagedPointer guidPtr
                    = new UnmanagedPointer(
                        Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))),
                            AllocMethod.HGlobal))
                {
                    using (UnmanagedPointer wvtDataPtr
                        = new UnmanagedPointer(
                            Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))),
                                AllocMethod.HGlobal))
                    {
                        // The data structure refers to the file info, so the file info must
                        // outlive the native call; the call therefore stays inside all three using
                        // blocks.
                        WINTRUST_DATA data = new WINTRUST_DATA(fileInfo);
                        IntPtr pGuid = (IntPtr)guidPtr;
                        IntPtr pData = (IntPtr)wvtDataPtr;
                        
                        // The native API takes pointers, so the GUID and the data structure are
                        // copied into unmanaged memory first.
                        Marshal.StructureToPtr(actionID, pGuid, true);
                        Marshal.StructureToPtr(data, pData, true);
                        result = WinVerifyTrust(IntPtr.Zero, pGuid, pData);
                    }
                }
            }
            return result;
        }

        #endregion

        #region AuthenticodeTools Implementation

        /// <summary>
        /// Only a zero result counts as trusted; every error code returns false.
        /// </summary>
        public static bool IsTrusted(string fileName)
        {
            bool trusted = false;
            uint success_status = 0;
            uint result = WinVerifyTrust(fileName);
            if (result == success_status)
                trusted = true;

            return trusted;
        }

        #endregion
    }
}
