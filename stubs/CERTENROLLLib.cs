// Stand-in for Windows' CertEnroll COM library (interop namespace CERTENROLLLib), so that
// CertMicrosoft.cs builds and runs under Mono. It has only the types, members and enum values that
// CertMicrosoft calls, and does the work with BouncyCastle: keys are generated and held in memory,
// and the PKCS#10 request is built and signed here rather than by a Windows provider. An issued
// certificate goes into Mono's "My" store with its RSA key.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
    public enum X509KeySpec
    {
        XCN_AT_SIGNATURE
    }

    public enum X509PrivateKeyUsageFlags
    {
        XCN_NCRYPT_ALLOW_ALL_USAGES
    }

    public enum X509PrivateKeyExportFlags
    {
        XCN_NCRYPT_ALLOW_EXPORT_FLAG
    }

    public enum X509CertificateEnrollmentContext
    {
        ContextUser
    }

    public enum InstallResponseRestrictionFlags
    {
        AllowUntrustedRoot
    }

    /// <summary>
    /// The values are the X.509 KeyUsage bits, as BouncyCastle's KeyUsage takes them.
    /// </summary>
    [Flags]
    public enum X509KeyUsageFlags
    {
        XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80,
        XCN_CERT_NON_REPUDIATION_KEY_USAGE = 0x40,
        XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,
        XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10
    }

    public enum AlternativeNameType
    {
        XCN_CERT_ALT_NAME_DNS_NAME,
        XCN_CERT_ALT_NAME_IP_ADDRESS
    }

    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64
    }

    [Flags]
    public enum X500NameFlags
    {
        XCN_CERT_NAME_STR_NO_PLUS_FLAG = 0x1,
        XCN_CERT_NAME_STR_COMMA_FLAG = 0x4
    }

    public enum ObjectIdGroupId
    {
        XCN_CRYPT_HASH_ALG_OID_GROUP_ID
    }

    public enum ObjectIdPublicKeyFlags
    {
        XCN_CRYPT_OID_INFO_PUBKEY_ANY
    }

    public enum AlgorithmFlags
    {
        AlgorithmFlagsNone
    }

    public class CObjectId
    {
        internal DerObjectIdentifier Oid;

        public void InitializeFromValue(string strValue)
        {
            Oid = new DerObjectIdentifier(strValue);
        }

        /// <summary>
        /// Only hash names are resolved, whatever the group and flags.
        /// </summary>
        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags,
            AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            Oid = DigestUtilities.GetObjectIdentifier(strAlgorithmName);
            if (Oid == null)
            {
                throw new ArgumentException("Unknown hash algorithm: " + strAlgorithmName);
            }
        }
    }

    public class CObjectIdClass : CObjectId
    {
    }

    public class CObjectIds : List<CObjectId>
    {
    }

    public class CX509PrivateKey
    {
        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        public CObjectId Algorithm { get; set; }

        internal AsymmetricCipherKeyPair KeyPair;

        /// <summary>
        /// Makes an RSA key of Length bits, or an EC key on the named curve in Algorithm when that
        /// is set.
        /// </summary>
        public void Create()
        {
            IAsymmetricCipherKeyPairGenerator generator;
            if (Algorithm == null)
            {
                generator = new RsaKeyPairGenerator();
                generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), Length, 100));
            }
            else
            {
                generator = new ECKeyPairGenerator();
                generator.Init(new ECKeyGenerationParameters(Algorithm.Oid, new SecureRandom()));
            }
            // Mono's store drops an RSA key whose private exponent is a byte shorter than the
            // modulus (its encoding keeps the padding zero), so such a key is made again.
            do
            {
                KeyPair = generator.GenerateKeyPair();
            }
            while (KeyPair.Private is RsaPrivateCrtKeyParameters rsaKey && (rsaKey.Exponent.BitLength + 7) / 8 < (Length + 7) / 8);
        }
    }

    public class CX509PrivateKeyClass : CX509PrivateKey
    {
    }

    public class CX500DistinguishedName
    {
        internal X509Name Name;

        /// <summary>
        /// Reads comma-separated KEY=value pairs, keeping their order. A value in double quotes may
        /// hold commas, and "" in it stands for one quote. The flags are not looked at, as the
        /// caller always passes the same ones.
        /// </summary>
        public void Encode(string strName, X500NameFlags NameFlags)
        {
            IList oids = new ArrayList();
            IList values = new ArrayList();
            foreach (Match part in Regex.Matches(strName, "([^=,]+)=(\"(?:[^\"]|\"\")*\"|[^,]*)"))
            {
                string value = part.Groups[2].Value.Trim();
                if (value.StartsWith("\""))
                {
                    value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                }
                oids.Add(KeyToOid(part.Groups[1].Value.Trim()));
                values.Add(value);
            }
            Name = new X509Name(oids, values);
        }

        private static DerObjectIdentifier KeyToOid(string key)
        {
            switch (key.ToUpperInvariant())
            {
                case "CN":
                    return X509Name.CN;
                case "SERIALNUMBER":
                    return X509Name.SerialNumber;
                case "O":
                    return X509Name.O;
                case "OU":
                    return X509Name.OU;
                case "E":
                    return X509Name.EmailAddress;
                case "GN":
                    return X509Name.GivenName;
                case "SN":
                    return X509Name.Surname;
                case "C":
                    return X509Name.C;
                case "DNQUALIFIER":
                    return X509Name.DnQualifier;
                default:
                    throw new ArgumentException("Unknown name key: " + key);
            }
        }
    }

    public class CX509Extension
    {
        internal DerObjectIdentifier Oid;
        internal Asn1Encodable Value;
    }

    public class CX509ExtensionKeyUsage : CX509Extension
    {
        public void InitializeEncode(X509KeyUsageFlags UsageFlags)
        {
            Oid = X509Extensions.KeyUsage;
            Value = new KeyUsage((int)UsageFlags);
        }
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds pValue)
        {
            Asn1EncodableVector usages = new Asn1EncodableVector();
            foreach (CObjectId oid in pValue)
            {
                usages.Add(oid.Oid);
            }
            Oid = X509Extensions.ExtendedKeyUsage;
            Value = new DerSequence(usages);
        }
    }

    /// <summary>
    /// Only the two forms CertMicrosoft uses: a DNS name as a string, and an IP address as Base64
    /// of its bytes.
    /// </summary>
    public class CAlternativeName
    {
        internal GeneralName Name;

        public void InitializeFromString(AlternativeNameType Type, string strValue)
        {
            Name = new GeneralName(GeneralName.DnsName, strValue);
        }

        public void InitializeFromRawData(AlternativeNameType Type, EncodingType Encoding, string strRawData)
        {
            Name = new GeneralName(GeneralName.IPAddress, new DerOctetString(Convert.FromBase64String(strRawData)));
        }
    }

    public class CAlternativeNames : List<CAlternativeName>
    {
    }

    public class CX509ExtensionAlternativeNames : CX509Extension
    {
        public void InitializeEncode(CAlternativeNames pValue)
        {
            GeneralName[] names = new GeneralName[pValue.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = pValue[i].Name;
            }
            Oid = X509Extensions.SubjectAlternativeName;
            Value = new GeneralNames(names);
        }
    }

    public class CX509ExtensionAlternativeNamesClass : CX509ExtensionAlternativeNames
    {
    }

    public class CX509CertificateRequestPkcs10
    {
        public CObjectId HashAlgorithm { get; set; }
        public CX500DistinguishedName Subject { get; set; }
        public readonly List<CX509Extension> X509Extensions = new List<CX509Extension>();

        internal CX509PrivateKey PrivateKey;

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey,
            string strTemplateName)
        {
            PrivateKey = pPrivateKey;
        }
    }

    public class CX509CertificateRequestPkcs10Class : CX509CertificateRequestPkcs10
    {
    }

    public class CX509EnrollmentClass : CX509Enrollment
    {
    }

    public class CX509Enrollment
    {
        public string CertificateFriendlyName { get; set; }

        private CX509CertificateRequestPkcs10 request;

        // The keys of the requests made and not yet answered, which Windows keeps in the user's
        // request store; here only while the program runs.
        private static readonly List<CX509PrivateKey> Pending = new List<CX509PrivateKey>();

        public void Initialize(X509CertificateEnrollmentContext Context)
        {
        }

        public void InitializeFromRequest(CX509CertificateRequestPkcs10 pRequest)
        {
            request = pRequest;
        }

        /// <summary>
        /// Returns the DER request as Base64: the subject, the public key, the extensions in an
        /// extensionRequest attribute, signed with the request's hash and the key's own algorithm.
        /// </summary>
        public string CreateRequest(EncodingType Encoding)
        {
            X509ExtensionsGenerator extensions = new X509ExtensionsGenerator();
            foreach (CX509Extension extension in request.X509Extensions)
            {
                extensions.AddExtension(extension.Oid, false, extension.Value);
            }
            DerSet attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,
                new DerSet(extensions.Generate())));

            AsymmetricCipherKeyPair keyPair = request.PrivateKey.KeyPair;
            string keyAlgorithm = keyPair.Private is RsaKeyParameters ? "RSA" : "ECDSA";
            string signatureAlgorithm = DigestUtilities.GetAlgorithmName(request.HashAlgorithm.Oid).Replace("-", "")
                + "WITH" + keyAlgorithm;

            Pkcs10CertificationRequest pkcs10 = new Pkcs10CertificationRequest(signatureAlgorithm,
                request.Subject.Name, keyPair.Public, attributes, keyPair.Private);
            lock (Pending)
            {
                Pending.Add(request.PrivateKey);
            }
            return Convert.ToBase64String(pkcs10.GetDerEncoded());
        }

        /// <summary>
        /// Adds the issued certificate to the user's "My" store with the key of the request it
        /// answers, found by its public key; with no such request it throws. Mono's store links a
        /// certificate to the key persisted in the container named after the hex of its signature
        /// hash (the digest of the tbsCertificate), and keeps RSA keys only, so an EC key is left
        /// out. The restrictions and the password are not looked at.
        /// </summary>
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding,
            string strPassword)
        {
            byte[] raw = Convert.FromBase64String(strResponse);
            X509Certificate issued = new X509CertificateParser().ReadCertificate(raw);
            AsymmetricKeyParameter publicKey = issued.GetPublicKey();
            CX509PrivateKey key;
            lock (Pending)
            {
                key = Pending.Find(pending => pending.KeyPair.Public.Equals(publicKey));
            }
            if (key == null)
            {
                throw new System.Security.Cryptography.CryptographicException("Cannot find object or property. (No request for this certificate)");
            }

            if (key.KeyPair.Private is RsaPrivateCrtKeyParameters rsaKey)
            {
                string digest = issued.SigAlgName.ToUpperInvariant().Split(new[] { "WITH" }, StringSplitOptions.None)[0];
                var container = new System.Security.Cryptography.CspParameters
                {
                    KeyContainerName = Hex.ToHexString(DigestUtilities.CalculateDigest(digest, issued.GetTbsCertificate())).ToUpperInvariant()
                };
                using (var persisted = new System.Security.Cryptography.RSACryptoServiceProvider(container))
                {
                    persisted.ImportParameters(DotNetUtilities.ToRSAParameters(rsaKey));
                    // Mono saves the key when this is set, so it comes after the import.
                    persisted.PersistKeyInCsp = true;
                }
            }
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(raw);
            var store = new System.Security.Cryptography.X509Certificates.X509Store(
                System.Security.Cryptography.X509Certificates.StoreName.My,
                System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            lock (Pending)
            {
                Pending.Remove(key);
            }
        }
    }
}
