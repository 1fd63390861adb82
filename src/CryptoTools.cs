/*
 * Finds which key providers are installed and which of them the catalog supports, and copies
 * chosen DN attributes out of Bouncy Castle X509Name objects. Providers come from two sources: the
 * CryptoAPI enumeration in Advapi32 and the CNG provider names under a registry key, merged by
 * ReadAllProviders into one name-to-type map. GetExistingAllowedProviders then rewrites names with
 * regex rules and keeps only those in CryptoServiceProviders. The DN helpers walk a name's
 * parallel OID and value lists and write matching values into a TokenInfoResp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using System.Collections;
using Org.BouncyCastle.Crypto.Parameters;
using Microsoft.Win32;

namespace RequestGenerator
{
    class CryptoTools
    {
        /// <summary>
        /// Exact names from the catalog; membership here decides which installed providers
        /// GetExistingAllowedProviders keeps.
        /// </summary>
        private static string[] AllowedCSPs = CryptoServiceProviders.GetAllCSP().ToArray();

        /// <summary>
        /// Pattern-to-name rewrites applied to each installed name before the allowed check; e.g.
        /// Advanced Card Systems CSP v4.6 becomes Advanced Card Systems CSP v4.0.
        /// </summary>
        private static KeyValuePair<string, string>[] CSPNameReplacements = new KeyValuePair<string,string>[] {
            new KeyValuePair<string, string>(@"Advanced Card Systems CSP v4.\d+", "Advanced Card Systems CSP v4.0")
        };

        [DllImport("Advapi32.dll")]
        internal static extern bool CryptEnumProviders(
          Int32 dwIndex,
          IntPtr pdwReserved,
          Int32 dwFlags,
          ref Int32 pdwProvType,
          StringBuilder pszProvName,
          ref Int32 pcbProvName
        );

        /// <summary>
        /// Maps each provider name to its CryptoAPI provider type, with 0 for CNG names from the
        /// registry. Each index is queried twice: first with a null buffer to learn the name
        /// length, then with a buffer of that size. The loop ends at the first index where the
        /// sizing call returns false. Names must be unique across both sources, since
        /// Dictionary.Add throws on a repeat.
        /// </summary>
        public static Dictionary<string, int> ReadAllProviders()
        {
            Dictionary<string, int> _CSPs = new Dictionary<string, int>();
            Int32 type = 1, length = 0;

            for (Int32 dwIndex = 0; CryptEnumProviders(dwIndex, IntPtr.Zero, 0, ref type, null, ref length); dwIndex++)
            {
                StringBuilder value = new StringBuilder(length);

                if (CryptEnumProviders(dwIndex, IntPtr.Zero, 0, ref type, value, ref length))
                {
                    _CSPs.Add(value.ToString(), type);
                }
            }

            foreach(var cngProviderName in GetCNGProviderList())
            {
                _CSPs.Add(cngProviderName, 0);
            }
            
            return _CSPs;
        }

        private static List<string> GetCNGProviderList()
        {
            var providerList = new List<string>(0);
            // If the key is missing the list stays empty; each subkey name counts as one provider
            // name.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Cryptography\Providers"))
            {
                if (key != null)
                {
                    providerList = key.GetSubKeyNames().ToList();
                }
            }

            return providerList;
        }

        public static List<string> GetExistingAllowedProviders()
        {
            var existingProviders = GetExistingProviders();
            ApplyCSPNameReplacements(ref existingProviders);

            // Exact ordinal match against catalog names, made after the renaming.
            return existingProviders.Where(p => Array.IndexOf(AllowedCSPs, p) >= 0).ToList();
        }

        public static List<string> GetExistingProviders()
        {
            return ReadAllProviders().Keys.ToList();
        }

        /// <summary>
        /// Returns the value of the last CN in the name, or an empty string when there is none.
        /// </summary>
        public static string GetCN(X509Name DN)
        {
            IList oids = DN.GetOidList();
            IList values = DN.GetValueList();

            var CN = "";
            for (var i = 0; i < oids.Count; i++)
            {
                if (oids[i].ToString() == X509Name.CN.Id)
                {
                    CN = values[i].ToString();
                } 
            }

            return CN;
        }

        /// <summary>
        /// Copies country, O, OU and CN values into the issuer fields by OID; other OIDs are
        /// skipped, fields with no match keep their old value, and a repeated OID leaves its last
        /// value.
        /// </summary>
        public static void GetIssuerFields(X509Name DN, ref TokenInfoResp tokenInfo)
        {
            IList oids = DN.GetOidList();
            IList values = DN.GetValueList();
            for (var i = 0; i < oids.Count; i++)
            {
                switch (oids[i].ToString())
                {
                    case "2.5.4.6": tokenInfo.CertIssuerCountry = values[i].ToString(); break;
                    case "2.5.4.10": tokenInfo.CertIssuerOrg = values[i].ToString(); break;
                    case "2.5.4.11": tokenInfo.CertIssuerOrgUnit = values[i].ToString(); break;
                    case "2.5.4.3": tokenInfo.CertIssuerCN = values[i].ToString(); break;
                }
            }
        }

        /// <summary>
        /// Same walk as GetIssuerFields for nine subject attributes, including email, serial
        /// number, given name, surname and dnQualifier.
        /// </summary>
        public static void GetSubjectFields(X509Name DN, ref TokenInfoResp tokenInfo)
        {
            IList oids = DN.GetOidList();
            IList values = DN.GetValueList();
            for (var i = 0; i < oids.Count; i++)
            {
                switch (oids[i].ToString())
                {
                    case "2.5.4.10": tokenInfo.CertSubjectOrg = values[i].ToString(); break;
                    case "2.5.4.11": tokenInfo.CertSubjectOrgUnit = values[i].ToString(); break;
                    case "2.5.4.3": tokenInfo.CertSubjectCN = values[i].ToString(); break;
                    case "2.5.4.5": tokenInfo.CertSubjectSerialNumber = values[i].ToString(); break;
                    case "1.2.840.113549.1.9.1": tokenInfo.CertSubjectEmail = values[i].ToString(); break;
                    case "2.5.4.6": tokenInfo.CertSubjectCountry = values[i].ToString(); break;
                    case "2.5.4.42": tokenInfo.CertSubjectGivenname = values[i].ToString(); break;
                    case "2.5.4.4": tokenInfo.CertSubjectSurname = values[i].ToString(); break;
                    case "2.5.4.46": tokenInfo.CertSubjectDnQualifier = values[i].ToString(); break;
                }
            }
        }

        private static void ApplyCSPNameReplacements(ref List<string> providers)
        {
            for (var i = 0; i < providers.Count; i++)
            {
                foreach (var replacement in CSPNameReplacements)
                {
                    // A new Regex is built for each name and rule, and each rule works on the
                    // output of the one before.
                    var regEx = new Regex(replacement.Key);
                    providers[i] = regEx.Replace(providers[i], replacement.Value);
                }
            }
        }
    }
}
