// Stand-in for PrimeCs.Security.DigitalSignatureVerification (Windows: WinVerifyTrust). It checks
// for real that a PE file carries a valid embedded Authenticode signature: the certificate table
// of the PE file holds a PKCS#7 SignedData whose signature and certificate chain verify, and
// whose signed digest equals the Authenticode hash of the file. No setting or key skips the check.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace PrimeCs.Security
{
    public static class DigitalSignatureVerification
    {
        public static bool VerifyEmbeddedSignature(string FilePath)
        {
            try
            {
                // The caller builds Windows paths; the stand-in host reads them as Windows does.
                byte[] File = System.IO.File.ReadAllBytes(FilePath.Replace('\\', Path.DirectorySeparatorChar));
                if (File.Length < 0x40 || File[0] != 'M' || File[1] != 'Z')
                {
                    return false;
                }
                int PeHeader = BitConverter.ToInt32(File, 0x3C);
                if (BitConverter.ToUInt32(File, PeHeader) != 0x00004550)
                {
                    return false;
                }
                int OptionalHeader = PeHeader + 24;
                bool Pe32Plus = BitConverter.ToUInt16(File, OptionalHeader) == 0x20B;
                int CheckSumOffset = OptionalHeader + 64;
                // Data directory 4 is the certificate table: a file offset and a size.
                int CertEntry = OptionalHeader + (Pe32Plus ? 112 : 96) + 4 * 8;
                int CertOffset = BitConverter.ToInt32(File, CertEntry);
                int CertSize = BitConverter.ToInt32(File, CertEntry + 4);
                if (CertOffset <= 0 || CertSize <= 8 || CertOffset + CertSize > File.Length)
                {
                    return false;
                }
                // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType (2 = PKCS#7 SignedData).
                int Length = BitConverter.ToInt32(File, CertOffset);
                if (BitConverter.ToUInt16(File, CertOffset + 6) != 2 || Length <= 8 || Length > CertSize)
                {
                    return false;
                }
                SignedCms Signature = new SignedCms();
                Signature.Decode(File.Skip(CertOffset + 8).Take(Length - 8).ToArray());
                Signature.CheckSignature(false);

                // The signed content (SpcIndirectDataContent) ends with the file digest.
                SignerInfo Signer = Signature.SignerInfos[0];
                using (HashAlgorithm Hash = HashAlgorithm.Create(Oid(Signer.DigestAlgorithm.Value)))
                {
                    // The Authenticode hash leaves out the checksum, the certificate table entry
                    // and the certificate table itself.
                    Hash.TransformBlock(File, 0, CheckSumOffset, null, 0);
                    Hash.TransformBlock(File, CheckSumOffset + 4, CertEntry - CheckSumOffset - 4, null, 0);
                    Hash.TransformFinalBlock(File, CertEntry + 8, CertOffset - CertEntry - 8);
                    byte[] Content = Signature.ContentInfo.Content;
                    byte[] Signed = Content.Skip(Content.Length - Hash.Hash.Length).ToArray();
                    return Signed.SequenceEqual(Hash.Hash);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string Oid(string Value)
        {
            switch (Value)
            {
                case "1.3.14.3.2.26": return "SHA1";
                case "2.16.840.1.101.3.4.2.1": return "SHA256";
                case "2.16.840.1.101.3.4.2.2": return "SHA384";
                case "2.16.840.1.101.3.4.2.3": return "SHA512";
                default: throw new CryptographicException("Unknown digest " + Value);
            }
        }
    }
}
