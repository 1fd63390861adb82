/*
 * Builds a PKCS#10 certificate signing request through the Windows CertEnroll COM API and later
 * installs the issued certificate against it. CreateRequest makes a new key pair in the current
 * user's context with the chosen provider. It adds key usage, enhanced key usage and, when names
 * are given, subject alternative name extensions, encodes a subject from the request fields, and
 * returns the request as Base64. GenerateHashAlgorithm and QuoteDNValue supply the hash OID and
 * the quoted DN values. InstallCert must come after CreateRequest, since its enrollment pairs the
 * response with the pending request and key. Both public methods catch every exception, log it and
 * report failure by return value: an empty string or 500.
 */
using CERTENROLLLib;
using System;
using System.Linq;

namespace RequestGenerator
{
    class CertMicrosoft
    {
        /// <summary>
        /// Returns the Base64 request text, or an empty string on any failure inside the try block,
        /// so callers must test for empty rather than catch. request and request.CSP must be
        /// non-null, because CSP.Name is read before the try block, and a null there throws out of
        /// the method instead of yielding empty.
        /// </summary>
        public static string CreateRequest(CertificateRequestData request)
        {
            string CSPName = request.CSP.Name;
            int keyLength = request.KeyLength;
            int nDN = request.DN;
            string sn = request.Surname;
            string givenname = request.Givenname;
            string country = request.Country;
            string email = request.Email;
            string serialNumber = request.SerialNumber;
            string CN = request.CN;
            string orgUnit = request.OU;
            string Org = request.O;
            bool exportable = request.Exportable;

            Log.Add("CreateCSR", "Create all the objects that will be required", "", false);
            CX509CertificateRequestPkcs10 objPkcs10 = new CX509CertificateRequestPkcs10Class();
            CX509PrivateKey objPrivateKey;
            CX500DistinguishedName objDN = new CX500DistinguishedName();
            CX509Enrollment objEnroll = new CX509Enrollment();
            CObjectIds objObjectIds = new CObjectIds();
            CObjectId objOID = new CObjectId();
            CX509ExtensionKeyUsage objExtensionKeyUsage = new CX509ExtensionKeyUsage();
            CX509ExtensionEnhancedKeyUsage objExtensionEKU = new CX509ExtensionEnhancedKeyUsage();

            try
            {
                objPrivateKey = new CX509PrivateKeyClass();
                objPrivateKey.ProviderName = CSPName;
                // The key goes to the user's store, not the machine's; this matches ContextUser
                // used for the request below and for the enrollment in InstallCert.
                objPrivateKey.MachineContext = false;

                // Only RSA keys get a length, key spec and usage flags; every other KeyType is
                // taken as EC and gets only an algorithm OID, so KeyLength is ignored for it.
                if (request.KeyType == KeyType.RSA)
                {
                    objPrivateKey.Length = keyLength;
                    objPrivateKey.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
                    objPrivateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
                }
                else
                {
                    CObjectId algorithmOID = new CObjectId();
                    // EcParams must be a dotted OID string, the form InitializeFromValue reads.
                    algorithmOID.InitializeFromValue(request.EcParams);
                    objPrivateKey.Algorithm = algorithmOID;
                }
                // Without this flag the export policy is left at the provider's default.
                if (exportable)
                {
                    objPrivateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
                }

                Log.Add("CreateCSR", "Create the actual key pair", "", false);
                // The key pair is generated in the chosen provider here, before the request is
                // bound to it.
                objPrivateKey.Create();

                // Initialize the PKCS#10 certificate request object based on the private key. 
                Log.Add("CreateCSR", "Initialize the PKCS#10 certificate request object based on the private key", "", false);
                // The empty third argument passes no template name, so the extensions come only
                // from the steps below.
                objPkcs10.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, objPrivateKey, "");

                // Names not in GenerateHashAlgorithm's list fall back to SHA256 there.
                objPkcs10.HashAlgorithm = GenerateHashAlgorithm(request.SignatureAlgorithmName);

                Log.Add("CreateCSR", "Key Usage Extension", "", false);
                // The same four key-usage bits are requested for RSA and EC keys alike.
                objExtensionKeyUsage.InitializeEncode(
                  X509KeyUsageFlags.XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE |
                  X509KeyUsageFlags.XCN_CERT_NON_REPUDIATION_KEY_USAGE |
                  X509KeyUsageFlags.XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE |
                  X509KeyUsageFlags.XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE
                );
                objPkcs10.X509Extensions.Add((CX509Extension)objExtensionKeyUsage);

                Log.Add("CreateCSR", "Enhanced Key Usage Extension", "", false);
                // The enhanced key usage extension holds exactly this one OID.
                objOID.InitializeFromValue("1.3.6.1.5.5.7.3.2");
                objObjectIds.Add(objOID);
                objExtensionEKU.InitializeEncode(objObjectIds);
                objPkcs10.X509Extensions.Add((CX509Extension)objExtensionEKU);

                // The SAN extension is added only when there is at least one DNS name or IP
                // address; both lists must be non-null, since Any() is called on them, and a null
                // one ends in the catch and an empty result.
                if (request.SANDnsNames.Any() || request.SANIpAddresses.Any())
                {
                    Log.Add("CreateCSR", "SAN Extension", "", false);
                    CAlternativeNames sanNames = new CAlternativeNames();
                    if (request.SANDnsNames.Any())
                    {
                        foreach (var sanDns in request.SANDnsNames)
                        {
                            CAlternativeName sanName = new CAlternativeName();
                            sanName.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, sanDns);
                            sanNames.Add(sanName);
                        }
                    }
                    if(request.SANIpAddresses.Any())
                    {
                        foreach (var ip in request.SANIpAddresses)
                        {
                            CAlternativeName altName = new CAlternativeName();
                            string ipb64 = Convert.ToBase64String(ip.GetAddressBytes());
                            altName.InitializeFromRawData(AlternativeNameType.XCN_CERT_ALT_NAME_IP_ADDRESS, EncodingType.XCN_CRYPT_STRING_BASE64, ipb64);
                            sanNames.Add(altName);
                        }
                    }
                    // DNS names come before IP addresses in the encoded extension, each group in
                    // list order.
                    CX509ExtensionAlternativeNames sanExtension = new CX509ExtensionAlternativeNamesClass();
                    sanExtension.InitializeEncode(sanNames);
                    objPkcs10.X509Extensions.Add((CX509Extension)sanExtension);
                }

                // For nDN values other than 1 to 5 the subject stays an empty string.
                string subjectString = "";
                // Value 2 leaves out O and OU; 1, 3, 4 and 5 add them. Every value but dnQualifier
                // is quoted, and dnQualifier is the raw number: nDN 2 with CN web01 gives
                // CN="web01",...,dnQualifier=2.
                if (nDN == 2)
                {
                    subjectString = string.Format("CN={6},SERIALNUMBER={5},E={4},GN={2},SN={1},C={3},dnQualifier={0}",
                            nDN, QuoteDNValue(sn), QuoteDNValue(givenname), QuoteDNValue(country), QuoteDNValue(email), QuoteDNValue(serialNumber), QuoteDNValue(CN));
                }
                else if (nDN == 1 | nDN == 3 | nDN == 4 | nDN == 5)
                {
                    subjectString = string.Format("CN={6},SERIALNUMBER={5},O={8},OU={7},E={4},GN={2},SN={1},C={3},dnQualifier={0}",
                            nDN, QuoteDNValue(sn), QuoteDNValue(givenname), QuoteDNValue(country), QuoteDNValue(email), QuoteDNValue(serialNumber), QuoteDNValue(CN), QuoteDNValue(orgUnit), QuoteDNValue(Org));
                }

                // The NO_PLUS flag keeps a '+' inside a value from being read as a multi-valued
                // RDN join.
                Log.Add("CreateCSR", "objDN.Encode", "", false);
                // The comma is the RDN separator; each value is quoted, so it may hold commas.
                objDN.Encode(subjectString,
                    X500NameFlags.XCN_CERT_NAME_STR_NO_PLUS_FLAG |
                    X500NameFlags.XCN_CERT_NAME_STR_COMMA_FLAG);

                objPkcs10.Subject = objDN;

                Log.Add("CreateCSR", "Create enrollment request (InitializeFromRequest)", "", false);
                // Wraps the finished PKCS#10 object for enrollment; CreateRequest on it then
                // produces the output.
                objEnroll.InitializeFromRequest(objPkcs10);

                // The friendly name uses the raw CN, not its quoted DN form.
                objEnroll.CertificateFriendlyName = CN;

                Log.Add("CreateCSR", "Create enrollment request (CreateRequest)", "", false);
                // XCN_CRYPT_STRING_BASE64 gives bare Base64 text with no PEM header lines.
                return objEnroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            }
            catch (Exception ex)
            {
                // Failures are logged and printed but not rethrown; the empty string is the only
                // signal the caller gets.
                Log.AddError("Exception", "Exception accured in CreateRequest function (Microsoft)", ex.Message + " " + ex.StackTrace);
                Console.WriteLine();
                Console.WriteLine(@"Exception (CreateRequest Microsoft): " + ex.Message);
                Console.WriteLine();
                return "";
            }
        }

        /// <summary>
        /// Puts a value in double quotes, doubling any quote in it, so that e.g. "Acme, Inc" stays
        /// one value. A null value is taken as empty.
        /// </summary>
        private static string QuoteDNValue(string value)
        {
            // Example: the text a"b becomes "a""b", and null becomes "".
            return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Maps a signature algorithm name, ignoring case, to a hash name and looks up its hash
        /// OID; e.g. sha384WithRSAEncryption becomes SHA384WITHRSAENCRYPTION and then SHA384. Names
        /// not listed, RIPEMD160WITHRSAENCRYPTION among them, fall back to SHA256. A null name
        /// throws, which CreateRequest turns into an empty result.
        /// </summary>
        private static CObjectId GenerateHashAlgorithm(string signatureAlgorithmName)
        {
            string hashAlgorithmName = string.Empty;

            switch (signatureAlgorithmName.ToUpper())
            {
                case "MD2WITHRSAENCRYPTION":
                case "MD2WITHRSA":
                    hashAlgorithmName = "MD2";
                    break;
                case "MD5WITHRSAENCRYPTION":
                case "MD5WITHRSA":
                    hashAlgorithmName = "MD5";
                    break;
                case "SHA1WITHRSAENCRYPTION":
                case "SHA1WITHRSA":
                    hashAlgorithmName = "SHA1";
                    break;
                case "SHA224WITHRSAENCRYPTION":
                case "SHA224WITHRSA":
                    hashAlgorithmName = "SHA224";
                    break;
                case "SHA256WITHRSAENCRYPTION":
                case "SHA256WITHRSA":
                    hashAlgorithmName = "SHA256";
                    break;
                case "SHA384WITHRSAENCRYPTION":
                case "SHA384WITHRSA":
                    hashAlgorithmName = "SHA384";
                    break;
                case "SHA512WITHRSAENCRYPTION":
                case "SHA512WITHRSA":
                    hashAlgorithmName = "SHA512";
                    break;
                case "RIPEMD160WITHRSA":
                    hashAlgorithmName = "RIPEMD160";
                    break;
                case "RIPEMD128WITHRSAENCRYPTION":
                case "RIPEMD128WITHRSA":
                    hashAlgorithmName = "RIPEMD128";
                    break;
                case "RIPEMD256WITHRSAENCRYPTION":
                case "RIPEMD256WITHRSA":
                    hashAlgorithmName = "RIPEMD256";
                    break;
                // ECDSA names map to the same hash names as the RSA ones; the key type is not
                // checked here.
                case "SHA1WITHECDSA":
                case "ECDSAWITHSHA1":
                    hashAlgorithmName = "SHA1";
                    break;
                case "SHA224WITHECDSA":
                    hashAlgorithmName = "SHA224";
                    break;
                case "SHA256WITHECDSA":
                    hashAlgorithmName = "SHA256";
                    break;
                case "SHA384WITHECDSA":
                    hashAlgorithmName = "SHA384";
                    break;
                case "SHA512WITHECDSA":
                    hashAlgorithmName = "SHA512";
                    break;

                default:
                    hashAlgorithmName = "SHA256";
                    break;
            }

            // The lookup is in the hash OID group, so the name is resolved as a hash algorithm and
            // not a signature one.
            CObjectId objHashOID = new CObjectIdClass();
            objHashOID.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
              ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
              AlgorithmFlags.AlgorithmFlagsNone, hashAlgorithmName);

            return objHashOID;
        }

        /// <summary>
        /// Returns 0 on success and 500 on any exception. cert may be PEM or bare Base64: the
        /// header lines are removed, and Convert.FromBase64String ignores the line breaks left
        /// inside, so malformed text throws here and gives 500 before CertEnroll is reached.
        /// </summary>
        public static int InstallCert(CryptoServiceProvider CSPObj, string cert, string PIN, bool exportable)
        {
            try
            {
                Log.Add("InstallCertMicrosoft", "Before install cert", "", false);
                // Remove headers and whitespaces
                cert = cert.Replace("-----BEGIN CERTIFICATE-----", "");
                cert = cert.Replace("-----END CERTIFICATE-----", "");
                cert = cert.Trim();
                byte[] rawCert = Convert.FromBase64String(cert);

                // The response is matched to the request CreateRequest left behind, so the
                // certificate goes into the current user's personal ("My") store linked to the key
                // made for it. A certificate with no such request throws and yields 500.
                CX509Enrollment objEnroll = new CX509EnrollmentClass();
                // The user context matches the one CreateRequest used, which is where the pending
                // request and its key are looked for.
                objEnroll.Initialize(X509CertificateEnrollmentContext.ContextUser);
                // AllowUntrustedRoot lets the install go ahead even if the chain ends at a root
                // this machine does not trust; PIN is passed as the password argument.
                objEnroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedRoot,
                    cert, EncodingType.XCN_CRYPT_STRING_BASE64, PIN);

                Log.Add("InstallCertMicrosoft", "After install cert", "", false);
                return 0;
            }
            catch (Exception ex)
            {
                Log.AddError("Exception", "Exception accured in InstallCert function (Microsoft)", ex.Message + " " + ex.StackTrace);
                Console.WriteLine();
                Console.WriteLine(@"Exception (InstallCert Microsoft): " + ex.Message);
                Console.WriteLine();
                return 500;
            }
        }
    }
}
