/*
 * Reaches the token the service uses directly, bypassing the service. Each call loads the PKCS#11
 * library anew and takes the first slot with a token present; Use also opens a read-write session
 * logged in as the user. Clear, Find and Store build on Use. Issue signs with one RSA key made
 * once per run, so every certificate it gives comes from the same test CA name and key.
 */
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RequestGenerator.Tests
{
    /// <summary>
    /// The SoftHSM token that test.sh prepares (PIN 1234), reached through Pkcs11Interop 5.3.0 by
    /// the library name of the eToken entry; and a test CA that issues certificates.
    /// </summary>
    static class TestToken
    {
        public const string Pin = "1234";
        public const string Csp = "CSP=eToken%20Base%20Cryptographic%20Provider";

        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private static readonly AsymmetricCipherKeyPair CaKey = NewRsaKey();

        public static T Use<T>(Func<ISession, T> work)
        {
            // The library and session are disposed once work returns, so handles from Find are
            // valid only inside work.
            using (IPkcs11Library library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, "eTPKCS11.dll", AppType.SingleThreaded))
            using (ISession session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadWrite))
            {
                // A wrong Pin makes Login throw, and work never runs.
                session.Login(CKU.CKU_USER, Pin);
                return work(session);
            }
        }

        public static string Serial()
        {
            using (IPkcs11Library library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, "eTPKCS11.dll", AppType.SingleThreaded))
            {
                // Trim drops the blank padding that PKCS#11 puts into fixed-width token fields.
                return library.GetSlotList(SlotsType.WithTokenPresent)[0].GetTokenInfo().SerialNumber.Trim();
            }
        }

        public static void Clear()
        {
            Use(session =>
            {
                // An empty template matches every object the session can see, so keys and
                // certificates are deleted alike.
                foreach (IObjectHandle handle in session.FindAllObjects(new List<IObjectAttribute>()))
                    session.DestroyObject(handle);
                return 0;
            });
        }

        public static List<IObjectHandle> Find(ISession session, CKO objectClass)
        {
            // Matches on CKA_CLASS alone; for example, CKO_PRIVATE_KEY gives every private key.
            return session.FindAllObjects(new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass) });
        }

        public static void Store(X509Certificate certificate)
        {
            // No CKA_ID is set, so the stored certificate is linked to no private key. CKA_TOKEN
            // true keeps it on the token after the session closes.
            Use(session => session.CreateObject(new List<IObjectAttribute> {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, certificate.SubjectDN.GetDerEncoded()),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, certificate.GetEncoded()) }));
        }

        public static AsymmetricCipherKeyPair NewRsaKey()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Issues a certificate by the test CA for the subject "CN=..., O=..., C=AZ" and key, with the
        /// client authentication and document signing extended key usages unless told otherwise.
        /// </summary>
        public static X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, bool extendedKeyUsages = true)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            // The serial is the current tick count, so it differs between calls made a tick or
            // more apart.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(new X509Name("CN=Test CA,OU=Tests,O=Test Org,C=AZ"));
            generator.SetSubjectDN(new X509Name(subject));
            // Valid from a minute ago until a day ahead, so the certificate counts as valid now
            // even with small clock differences.
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(publicKey);
            if (extendedKeyUsages)
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false,
                    new DerSequence(KeyPurposeID.IdKPClientAuth, new DerObjectIdentifier("1.3.6.1.4.1.311.10.3.12")));
            // Signed by CaKey, which is never stored anywhere, so the CA exists only as the issuer
            // name and this key.
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", CaKey.Private));
        }
    }
}
