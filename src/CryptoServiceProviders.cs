/*
 * Holds the fixed catalog of key providers the program supports and looks them up by display name.
 * Each entry pairs an exact provider name with a container type, an optional DLL file name and
 * ECDSA and RSA support flags. All 21 entries support RSA, six support ECDSA, and only the PKCS11
 * entries carry a DLL name. The entries are gathered in _CSPList, which GetCSP searches and
 * GetAllCSP lists; CryptoTools uses those names to decide which installed providers are allowed.
 */
using System.Collections.Generic;
using System.Linq;

namespace RequestGenerator
{
    /// <summary>
    /// Поддерживаемые СКЗИ
    /// </summary>
    static class CryptoServiceProviders
    {
        /// <summary>
        /// Shares acospkcs11.dll with the v4.6 entry; only the name tells the two apart.
        /// </summary>
        public static readonly CryptoServiceProvider AdvancedCardSystemsV4_0 = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"acospkcs11.dll",
            false,
            true,
            "Advanced Card Systems CSP v4.0");

        public static readonly CryptoServiceProvider GemaltoClassicCard = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"gclib.dll",
            false,
            true,
            @"Gemalto Classic Card CSP");

        /// <summary>
        /// Windows entries carry no DLL name, so Dll is null for each of them.
        /// </summary>
        public static readonly CryptoServiceProvider MicrosoftBaseV1_0 = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Base Cryptographic Provider v1.0");

        public static readonly CryptoServiceProvider MicrosoftBaseDSSDiffieHellman = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider");

        public static readonly CryptoServiceProvider MicrosoftBaseDSS = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Base DSS Cryptographic Provider");

        public static readonly CryptoServiceProvider MicrosoftBaseSmartCard = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Base Smart Card Crypto Provider");

        public static readonly CryptoServiceProvider MicrosoftDHSChannel = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft DH SChannel Cryptographic Provider");

        public static readonly CryptoServiceProvider MicrosoftEnhancedV1_0 = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Enhanced Cryptographic Provider v1.0");

        public static readonly CryptoServiceProvider MicrosoftEnhancedDSSDiffieHellman = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider");

        public static readonly CryptoServiceProvider MicrosoftEnhancedRSAAES = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Enhanced RSA and AES Cryptographic Provider");

        public static readonly CryptoServiceProvider MicrosoftExchangeV1_0 = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Exchange Cryptographic Provider v1.0");

        public static readonly CryptoServiceProvider MicrosoftRSASChannel = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft RSA SChannel Cryptographic Provider");

        public static readonly CryptoServiceProvider MicrosoftStrong = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            false,
            true,
            "Microsoft Strong Cryptographic Provider");

        /// <summary>
        /// eTPKCS11.dll is shared by three entries: this one, SafeNetRSA and
        /// SafeNetSmartCardKeyStorageProvider.
        /// </summary>
        public static readonly CryptoServiceProvider ETokenBase = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"eTPKCS11.dll",
            false,
            true,
            "eToken Base Cryptographic Provider");

        /// <summary>
        /// An installed provider with this name is renamed to the v4.0 name by CryptoTools before
        /// the allowed check, so it is reported as the v4.0 entry.
        /// </summary>
        public static readonly CryptoServiceProvider AdvancedCardSystemsV4_6 = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"acospkcs11.dll",
            false,
            true,
            "Advanced Card Systems CSP v4.6");

        public static readonly CryptoServiceProvider ACOS5_EVO_PKI_Kit = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"acos5evopkcs11.dll",
            true,
            true,
            @"ACOS5-EVO PKI Kit CSP");

        public static readonly CryptoServiceProvider SafeNetRSA = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"eTPKCS11.dll",
            true,
            true,
            "SafeNet RSA CSP");

        /// <summary>
        /// The two Microsoft key storage providers are the only Windows entries with ECDSA support.
        /// </summary>
        public static readonly CryptoServiceProvider MicrosoftSoftwareKeyStorageProvider = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            true,
            true,
            "Microsoft Software Key Storage Provider");

        public static readonly CryptoServiceProvider MicrosoftSmartCardKeyStorageProvider = new CryptoServiceProvider(
            ContainerType.Windows,
            null,
            true,
            true,
            "Microsoft Smart Card Key Storage Provider");

        public static readonly CryptoServiceProvider EnterSafeEPass2003V1_0 = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"eps2003csp11.dll",
            true,
            true,
            "EnterSafe ePass2003 CSP v1.0");

        public static readonly CryptoServiceProvider SafeNetSmartCardKeyStorageProvider = new CryptoServiceProvider(
            ContainerType.PKCS11,
            @"eTPKCS11.dll",
            true,
            true,
            "SafeNet Smart Card Key Storage Provider");

        /// <summary>
        /// Static fields initialize in textual order, so this list must stay below the entries it
        /// names; moved above them it would hold nulls. Its order is the order GetAllCSP returns,
        /// which differs from field order for SafeNetSmartCardKeyStorageProvider.
        /// </summary>
        private static readonly IList<CryptoServiceProvider> _CSPList = new List<CryptoServiceProvider>()
        {
            AdvancedCardSystemsV4_0,
            GemaltoClassicCard,
            MicrosoftBaseV1_0,
            MicrosoftBaseDSSDiffieHellman,
            MicrosoftBaseDSS,
            MicrosoftBaseSmartCard,
            MicrosoftDHSChannel,
            MicrosoftEnhancedV1_0,
            MicrosoftEnhancedDSSDiffieHellman,
            MicrosoftEnhancedRSAAES,
            MicrosoftExchangeV1_0,
            MicrosoftRSASChannel,
            MicrosoftStrong,
            ETokenBase,
            SafeNetSmartCardKeyStorageProvider,
            AdvancedCardSystemsV4_6,
            ACOS5_EVO_PKI_Kit,
            SafeNetRSA,
            MicrosoftSoftwareKeyStorageProvider,
            MicrosoftSmartCardKeyStorageProvider,
            EnterSafeEPass2003V1_0
        };

        /// <summary>
        /// Exact, case-sensitive match on Name; returns null when no entry matches, so callers must
        /// check for it.
        /// </summary>
        public static CryptoServiceProvider GetCSP(string name)
        {
            return _CSPList.FirstOrDefault(csp => csp.Name == name);
        }

        /// <summary>
        /// Builds a new list of names on each call, in _CSPList order; changing that list leaves
        /// the catalog untouched.
        /// </summary>
        public static IList<string> GetAllCSP()
        {
            return _CSPList.Select(csp => csp.Name).ToList();
        }
    }
}
