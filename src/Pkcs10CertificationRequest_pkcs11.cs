using System.Collections.Generic;

using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RequestGenerator
{
    /// <summary>
    /// A PKCS#10 request whose public key is read from the token and whose signature is made on the
    /// token by the private key with the same label.
    /// </summary>
    class Pkcs10CertificationRequest_pkcs11 : Pkcs10CertificationRequest
    {
        public Pkcs10CertificationRequest_pkcs11(byte[] encoded) : base(encoded)
        {
        }

        /// <summary>
        /// slotIndex is the position among the slots with a token present. An empty or unknown
        /// signature algorithm (mechanism 0) signs with SHA-256 for the key's type. The mechanism
        /// is used for RSA keys; EC keys are signed with plain CKM_ECDSA.
        /// </summary>
        public Pkcs10CertificationRequest_pkcs11(KeyType keyType, string signatureAlgorithmName, int pkcs11Mechanism, X509Name subject, Asn1Set attributes, string dllPath, string pin, string keyLabel, int slotIndex)
        {
            if (pkcs11Mechanism == 0)
            {
                signatureAlgorithmName = keyType == KeyType.RSA ? "SHA256WITHRSA" : "SHA256WITHECDSA";
                pkcs11Mechanism = (int)CKM.CKM_SHA256_RSA_PKCS;
            }
            signatureAlgorithmName = signatureAlgorithmName.ToUpperInvariant();

            using (Pkcs11 pkcs11 = new Pkcs11(dllPath, AppType.SingleThreaded))
            {
                Slot slot = pkcs11.GetSlotList(SlotsType.WithTokenPresent)[slotIndex];
                using (Session session = slot.OpenSession(SessionType.ReadWrite))
                {
                    try
                    {
                        session.Login(CKU.CKU_USER, pin);
                    }
                    catch (Pkcs11Exception ex)
                    {
                        if (ex.RV != CKR.CKR_USER_ALREADY_LOGGED_IN)
                            throw;
                    }

                    SubjectPublicKeyInfo publicKeyInfo;
                    ObjectHandle publicKey = FindKey(session, CKO.CKO_PUBLIC_KEY, keyLabel);
                    if (keyType == KeyType.RSA)
                    {
                        List<ObjectAttribute> values = session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                        publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new RsaKeyParameters(false,
                            new BigInteger(1, values[0].GetValueAsByteArray()), new BigInteger(1, values[1].GetValueAsByteArray())));
                    }
                    else
                    {
                        List<ObjectAttribute> values = session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_EC_PARAMS, CKA.CKA_EC_POINT });
                        // CKA_EC_POINT holds the point wrapped in a DER OCTET STRING.
                        byte[] point = Asn1OctetString.GetInstance(values[1].GetValueAsByteArray()).GetOctets();
                        publicKeyInfo = new SubjectPublicKeyInfo(
                            new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, Asn1Object.FromByteArray(values[0].GetValueAsByteArray())), point);
                    }

                    DerObjectIdentifier sigOid = (DerObjectIdentifier)algorithms[signatureAlgorithmName];
                    sigAlgId = noParams.Contains(sigOid) ? new AlgorithmIdentifier(sigOid) : new AlgorithmIdentifier(sigOid, DerNull.Instance);
                    reqInfo = new CertificationRequestInfo(subject, publicKeyInfo, attributes);

                    byte[] toSign = reqInfo.GetDerEncoded();
                    ObjectHandle privateKey = FindKey(session, CKO.CKO_PRIVATE_KEY, keyLabel);
                    byte[] signature;
                    if (keyType == KeyType.RSA)
                    {
                        signature = session.Sign(new Mechanism((ulong)pkcs11Mechanism), privateKey, toSign);
                    }
                    else
                    {
                        // The token signs the digest made here with plain CKM_ECDSA and gives r||s,
                        // which X.509 wants as a DER SEQUENCE of two INTEGERs.
                        string digestName = signatureAlgorithmName.Replace("WITHECDSA", "").Replace("ECDSAWITH", "");
                        byte[] rs = session.Sign(new Mechanism(CKM.CKM_ECDSA), privateKey, DigestUtilities.CalculateDigest(digestName, toSign));
                        int half = rs.Length / 2;
                        signature = new DerSequence(
                            new DerInteger(new BigInteger(1, rs, 0, half)),
                            new DerInteger(new BigInteger(1, rs, half, half))).GetDerEncoded();
                    }
                    sigBits = new DerBitString(signature);
                }
            }
        }

        private static ObjectHandle FindKey(Session session, CKO keyClass, string keyLabel)
        {
            List<ObjectAttribute> template = new List<ObjectAttribute>();
            template.Add(new ObjectAttribute(CKA.CKA_CLASS, keyClass));
            template.Add(new ObjectAttribute(CKA.CKA_LABEL, keyLabel));
            return session.FindAllObjects(template)[0];
        }
    }
}
