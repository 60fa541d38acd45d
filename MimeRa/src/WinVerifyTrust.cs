/*
 * The enums other than AllocMethod hold values matching the Win32 WinVerifyTrust WINTRUST_DATA
 * constants for union choice, UI context, UI choice, revocation, state action and provider flags.
 * Members without an explicit value count up from the previous one, e.g. Catalog is 2.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace MimeRa
{
    enum UnionChoice
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Cert
    };

    enum UIContext
    {
        Execute = 0,
        Install = 1
    };

    enum UiChoice
    {
        All = 1,
        NoUI,
        NoBad,
        NoGood
    };

    enum RevocationCheckFlags
    {
        None = 0,
        WholeChain
    };

    enum StateAction
    {
        Ignore = 0,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush
    };

    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    };

    /// <summary>
    /// Each value is a distinct power of two, so several can be combined with bitwise OR.
    /// </summary>
    enum TrustProviderFlags
    {
        UseIE4Trust = 1,
        NoIE4Chain = 2,
        NoPolicyUsage = 4,
        RevocationCheckNone = 16,
        RevocationCheckEndCert = 32,
        RevocationCheckChain = 64,
        RecovationCheckChainExcludeRoot = 128,
        Safer = 256,
        HashOnly = 512,
        UseDefaultOSVerCheck = 1024,
        LifetimeSigning = 2048
    };
}
