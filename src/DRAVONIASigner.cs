/*
 * Signs a UTF-8 string as a CMS/PKCS#7 SignedData message and returns the encoded message as
 * Base64. The public overload fixes every option and forwards to the private overload. The private
 * overload builds the content, chooses a signer, adds a signing-time attribute, turns the OID into
 * a digest name and sets how much of the certificate chain to embed. It then computes the
 * signature and encodes the result.
 */
using System;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Text;

/// <summary>
/// DRAVONIASigner 에 대한 요약 설명입니다.
/// </summary>
/// 
namespace RequestGenerator
{
    public class DRAVONIASigner
    {
        /// <summary>
        /// Callers choose only the text: signer mode 0, chain option 0 (None), SHA-512 OID and
        /// detached mode 0.
        /// </summary>
        public static string SignData(string inputData)
        {
            string cer_issuer = string.Empty;
            string cer_serial = string.Empty;
            int select = 0;
            int include = 0;
            string hash_oid = "1.2.840.113549.1.1.13"; //sha512
            int detached = 0;
            return SignData(inputData, cer_issuer, cer_serial, select, include, hash_oid, detached);
        }
        /// <summary>
        /// detached 0 means the content is left out of the message and 1 means it is embedded; any
        /// other value leaves bDetached false, which is attached.
        /// </summary>
        private static string SignData(
            string inputdata, string cer_issuer, string cer_serial, int cer_select, int cer_include, string hash_oid, int detached)
        {
            // Kept as the digest when hash_oid matches none of the three cases below.
            string szOID = "sha1";

            bool bDetached = false;
            CmsSigner objCmsSigner = null;
            ContentInfo contentInfo = new ContentInfo(System.Text.Encoding.UTF8.GetBytes(inputdata));
            switch (detached)
            {
                case 0:
                    bDetached = true;       //Detached
                    break;
                case 1:
                    bDetached = false;      //Attached
                    break;
            }
            SignedCms signed = new SignedCms(contentInfo, bDetached);

            X509Certificate2 oSigningCert = null;

            //인증서 선택( 0 : First, 1 : Select )
            try
            {
                if (cer_select == 1)
                {
                    X509Store storeMy = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    storeMy.Open(OpenFlags.ReadOnly);

                    foreach (X509Certificate2 cert in storeMy.Certificates)
                    {
                        // Issuer must match exactly, while the serial is compared
                        // case-insensitively; a later match overwrites an earlier one, and
                        // oSigningCert stays null if none match.
                        if ((cert.Issuer == cer_issuer) & (cert.SerialNumber.ToLower() == cer_serial.ToLower()))
                        {
                            oSigningCert = cert;
                        }
                    }
                    objCmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, oSigningCert);
                }
                else
                {
                    // Any cer_select other than 1 creates the signer without passing a
                    // certificate.
                    objCmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber);
                }
            }
            catch
            {
                // Exceptions from the store or signer creation are caught, only a debug message is
                // written, and execution continues with whatever objCmsSigner holds.
                if (oSigningCert == null)
                {
                    System.Diagnostics.Debug.WriteLine("인증서가 등록되어 있지 않습니다..");
                }
            }

            // Add a signing time.
            Pkcs9SigningTime signingTime = new Pkcs9SigningTime(DateTime.Now);
            // As a signed attribute, the local signing time is covered by the signature.
            objCmsSigner.SignedAttributes.Add(signingTime);

            // Maps RSA signature OIDs to plain digest names, e.g. "1.2.840.113549.1.1.11" becomes
            // "sha256".
            switch (hash_oid)
            {
                case "1.2.840.113549.1.1.5":    //sha1
                    szOID = "sha1";
                    break;
                case "1.2.840.113549.1.1.11":   //sha256
                    szOID = "sha256";
                    break;
                case "1.2.840.113549.1.1.13":   //sha512
                    szOID = "sha512";
                    break;
            }

            objCmsSigner.DigestAlgorithm = new Oid(szOID);

            //인증서 체인 포함 옵션 : 0 - no flag, 1 - excludeRoot, 2 - endCert Only, 3 - wholeChain
            switch (cer_include)
            {
                // Values outside 0–3 leave IncludeOption at the CmsSigner default.
                case 0:
                    objCmsSigner.IncludeOption = X509IncludeOption.None;
                    break;
                case 1:
                    objCmsSigner.IncludeOption = X509IncludeOption.ExcludeRoot;
                    break;
                case 2:
                    objCmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
                    break;
                case 3:
                    objCmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                    break;
            }

            // Passing false for silent lets the platform prompt the user if the key needs it.
            signed.ComputeSignature(objCmsSigner, false);

            //Encoding
            byte[] rawSignature = signed.Encode();

            // The decoded object is discarded, so this line only throws if the encoded bytes do
            // not parse.
            new SignedCms().Decode(rawSignature);

            return (Convert.ToBase64String(rawSignature));
        }

    }
}
