/*
 * Verifies a file's Authenticode signature through the Windows WinVerifyTrust API. If the system
 * accepts it, the signer certificate details and a SHA-256 hash of the file go into a
 * SignatureResult. Validate is the core path: it checks the path, calls RunWinVerifyTrust, maps a
 * nonzero result to text through DescribeTrustError, then reads the certificate.
 * ValidateWithPinning adds optional thumbprint and file-hash comparisons after a successful
 * Validate, and the two IsValid wrappers flatten either result into a bool plus a message.
 * Failures are returned as results with IsValid false instead of being thrown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System;

namespace MimeRa.Utils
{
    public static class DigitalSignatureValidator
    {
        /// <summary>
        /// Unmanaged layout of the file descriptor that WinVerifyTrust reads through
        /// WINTRUST_DATA.pFile. The Unicode CharSet makes pcwszFilePath marshal as a wide string,
        /// which is why RunWinVerifyTrust must release it with DestroyStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Sequential layout fixes the field offsets, so this order must match the native
        /// structure. The struct is passed by ref and reused for the close call, so the
        /// hWVTStateData written back by the verify call reaches the close call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public string pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// These HRESULTs get specific messages in DescribeTrustError; any other nonzero result
        /// falls through to a generic hex-formatted message.
        /// </summary>
        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
        private const uint TRUST_E_BAD_DIGEST = 0x80096010;
        private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;
        private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;
        private const uint TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004;
        private const uint ERROR_SUCCESS = 0;

        [DllImport("wintrust.dll", ExactSpelling = true,
                   EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(
            IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Returns IsValid true only when the path is non-blank, the file exists, WinVerifyTrust
        /// returns zero and the certificate details can be read. A file that passes the trust check
        /// but whose certificate extraction throws is still reported as a failure, so a valid
        /// result never has empty detail fields.
        /// </summary>
        public static SignatureResult Validate(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return Fail("File path is null or empty.");

            if (!File.Exists(filePath))
                return Fail($"File not found: {filePath}");

            uint wtResult = RunWinVerifyTrust(filePath);

            if (wtResult != ERROR_SUCCESS)
                return Fail(DescribeTrustError(wtResult));

            try
            {
                // CreateFromSignedFile pulls the signer certificate from the embedded signature,
                // and wrapping it in X509Certificate2 exposes the validity dates and GetNameInfo.
                // ComputeSha256 also runs inside this try, so a read error on the file lands in
                // the same catch.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                return new SignatureResult
                {
                    IsValid     = true,
                    SubjectName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                    IssuerName  = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
                    NotBefore   = cert.NotBefore,
                    NotAfter    = cert.NotAfter,
                    Thumbprint  = cert.Thumbprint ?? string.Empty,
                    FileHash    = ComputeSha256(filePath),
                };
            }
            catch (Exception ex)
            {
                return Fail($"Signature valid but certificate details unavailable: {ex.Message}");
            }
        }

        /// <summary>
        /// A null or empty expected value skips that check, so passing both empty behaves like
        /// Validate. A failed Validate is returned unchanged before any pinning runs. Spaces are
        /// stripped from the expected values and case is ignored, so "ab cd" matches "ABCD".
        /// </summary>
        public static SignatureResult ValidateWithPinning(
            string filePath, string expectedThumbprint, string expectedSha256Hash)
        {
            var result = Validate(filePath);
            if (!result.IsValid) return result;

            if (!string.IsNullOrEmpty(expectedThumbprint) &&
                !string.Equals(result.Thumbprint,
                               expectedThumbprint.Replace(" ", ""),
                               StringComparison.OrdinalIgnoreCase))
            {
                // The message shows the expected value exactly as passed, spaces included, next to
                // the actual value.
                return Fail(
                    $"Certificate thumbprint mismatch.\n" +
                    $"  Expected : {expectedThumbprint}\n" +
                    $"  Actual   : {result.Thumbprint}");
            }

            if (!string.IsNullOrEmpty(expectedSha256Hash) &&
                !string.Equals(result.FileHash,
                               expectedSha256Hash.Replace(" ", ""),
                               StringComparison.OrdinalIgnoreCase))
            {
                return Fail(
                    $"File SHA-256 hash mismatch.\n" +
                    $"  Expected : {expectedSha256Hash}\n" +
                    $"  Actual   : {result.FileHash}");
            }

            return result;
        }

        /// <summary>
        /// ErrorMessage comes back empty on success, because SignatureResult defaults it to
        /// string.Empty and only Fail sets it.
        /// </summary>
        public static bool IsValid(string filePath, out string errorMessage)
        {
            var result = Validate(filePath);
            errorMessage = result.ErrorMessage;
            return result.IsValid;
        }

        public static bool IsValidWithPinning(
            string filePath, string expectedThumbprint,
            string expectedSha256Hash, out string errorMessage)
        {
            var result = ValidateWithPinning(filePath, expectedThumbprint, expectedSha256Hash);
            errorMessage = result.ErrorMessage;
            return result.IsValid;
        }

        /// <summary>
        /// Hashes the whole file as a stream and returns uppercase hex without separators. For
        /// example, the bytes 0x0A 0xFF become "0A-FF" from BitConverter and then "0AFF". This is
        /// the form that ValidateWithPinning compares against.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = sha.ComputeHash(stream);
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty);
        }

        /// <summary>
        /// Runs the verify action, then a close action on the same data so the state held by the
        /// API is released. Only the first call's result is returned; the close call's result is
        /// ignored.
        /// </summary>
        private static uint RunWinVerifyTrust(string filePath)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct        = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath   = filePath,
                hFile           = IntPtr.Zero,
                pgKnownSubject  = IntPtr.Zero,
            };

            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            // Records whether StructureToPtr ran, so the finally block calls DestroyStructure,
            // which frees the marshaled path string, only on memory that holds a copied structure.
            // FreeHGlobal runs in every case.
            bool fileInfoMarshaled = false;
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                fileInfoMarshaled = true;

                var trustData = new WINTRUST_DATA
                {
                    cbStruct           = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData      = IntPtr.Zero,
                    dwUIChoice          = 2,               // WTD_UI_NONE
                    fdwRevocationChecks = 0,               // WTD_REVOKE_NONE
                    dwUnionChoice       = 1,               // WTD_CHOICE_FILE
                    pFile               = fileInfoPtr,
                    dwStateAction       = 1,               // WTD_STATEACTION_VERIFY
                    hWVTStateData       = IntPtr.Zero,
                    pwszURLReference    = null,
                    dwProvFlags         = 0x00001040,      // WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_CHAIN
                    dwUIContext         = 0,
                };

                Guid actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                uint verifyResult = WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
                // Switching the same trustData to the close action hands back the hWVTStateData
                // the verify call filled in. Skipping this would leave that state allocated.
                trustData.dwStateAction = 2;               // WTD_STATEACTION_CLOSE
                WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
                return verifyResult;
            }
            finally
            {
                if (fileInfoMarshaled)
                    Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        /// <summary>
        /// Unknown codes are printed as eight uppercase hex digits; for example, hr 255 yields
        /// "(0x000000FF)".
        /// </summary>
        private static string DescribeTrustError(uint hr)
        {
            return hr switch
            {
                TRUST_E_NOSIGNATURE       => "No digital signature found.",
                TRUST_E_BAD_DIGEST        => "The digital signature is corrupt or the file has been tampered with.",
                TRUST_E_EXPLICIT_DISTRUST => "The certificate or signature has been explicitly distrusted.",
                CERT_E_UNTRUSTEDROOT      => "The certificate chain ends in an untrusted root.",
                TRUST_E_SUBJECT_NOT_TRUSTED => "The subject is not trusted for the specified action.",
                _ => $"Signature verification failed (0x{hr:X8}).",
            };
        }

        /// <summary>
        /// A failure carries only IsValid false and the reason. Every other field keeps its empty
        /// string or default DateTime.
        /// </summary>
        private static SignatureResult Fail(string reason) =>
            new SignatureResult { IsValid = false, ErrorMessage = reason };

        /// <summary>
        /// The init-only properties make each result immutable after construction, and the string
        /// fields default to empty rather than null.
        /// </summary>
        public class SignatureResult
        {
            public bool     IsValid      { get; init; }
            public string   SubjectName  { get; init; } = string.Empty;
            public string   IssuerName   { get; init; } = string.Empty;
            public DateTime NotBefore    { get; init; }
            public DateTime NotAfter     { get; init; }
            public string   Thumbprint   { get; init; } = string.Empty;
            public string   FileHash     { get; init; } = string.Empty;
            public string   ErrorMessage { get; init; } = string.Empty;
        }
    }
}
