/*
 * Drives the createcsr and installcert endpoints through Service and checks the results with
 * BouncyCastle. Each request must decode from base64, verify against its own public key, and carry
 * the expected subject order, key, signature algorithm and extension request. The constructor
 * empties the token first, so counts such as one private key or one certificate are exact.
 * Certificates to install are issued by TestToken's CA for the public key taken from a request
 * made just before, so they match the key the service created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace RequestGenerator.Tests
{
    /// <summary>
    /// createcsr and installcert, on the SoftHSM token (PKCS#11 entries) and in a Windows provider.
    /// </summary>
    public class CertificateRequestTests
    {
        /// <summary>
        /// Form-encoded subject fields: %40, %2C, %3B and %20 decode to '@', ',', ';' and a space,
        /// so the organisation arrives as "Org, Inc; AZ", which the subject assertions expect
        /// verbatim.
        /// </summary>
        private const string Fields = "surname=Doe&givenname=John&country=AZ&email=john%40example.com&CN=John%20Doe&OU=IT&O=Org%2C%20Inc%3B%20AZ&serialnumber=AZE123";
        private const string WindowsCsp = "CSP=Microsoft%20Enhanced%20RSA%20and%20AES%20Cryptographic%20Provider";

        public CertificateRequestTests()
        {
            TestToken.Clear();
        }

        /// <summary>
        /// An empty answer fails the test before any decoding. Verify checks the request's
        /// signature with the public key the request contains, so a request signed by any other key
        /// fails here.
        /// </summary>
        private static Pkcs10CertificationRequest Request(string query)
        {
            string base64 = Service.Get("createcsr/?" + query);
            Assert.NotEqual("", base64);
            Pkcs10CertificationRequest request = new Pkcs10CertificationRequest(Convert.FromBase64String(base64));
            Assert.True(request.Verify());
            return request;
        }

        private static string[] Subject(Pkcs10CertificationRequest request)
        {
            // Gives the subject values as strings in their encoded order, so whole names can be
            // compared as arrays.
            return request.GetCertificationRequestInfo().Subject.GetValueList().Cast<object>().Select(value => value.ToString()).ToArray();
        }

        private static X509Extensions RequestedExtensions(Pkcs10CertificationRequest request)
        {
            // Reads only the first attribute and requires it to be the PKCS#9 extension request. A
            // request with no attributes cannot be read here, so the ECDSA test checks the
            // attribute count instead.
            AttributePkcs attribute = AttributePkcs.GetInstance(request.GetCertificationRequestInfo().Attributes[0]);
            Assert.Equal(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, attribute.AttrType);
            return X509Extensions.GetInstance(attribute.AttrValues[0]);
        }

        private static readonly GeneralNames San = new GeneralNames(new[] {
            new GeneralName(GeneralName.DnsName, "a.example"),
            new GeneralName(GeneralName.DnsName, "b.example"),
            new GeneralName(GeneralName.IPAddress, "127.0.0.1") });

        [Fact]
        public void CreatecsrOnATokenSignsARequestForANewKeyOnIt()
        {
            Pkcs10CertificationRequest request = Request(TestToken.Csp + "&DN=1&" + Fields + "&PIN=" + TestToken.Pin + "&dnsNames=a.example,b.example&ipAddresses=127.0.0.1");

            // The name is parsed with reverse set, so it begins with the dnQualifier.
            Assert.Equal(new[] { "1", "AZ", "Doe", "John", "john@example.com", "IT", "Org, Inc; AZ", "AZE123", "John Doe" }, Subject(request));
            Assert.Equal(2048, ((RsaKeyParameters)request.GetPublicKey()).Modulus.BitLength);
            Assert.Equal(PkcsObjectIdentifiers.Sha256WithRsaEncryption, request.SignatureAlgorithm.Algorithm);
            Assert.Equal(San, GeneralNames.GetInstance(RequestedExtensions(request).GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue()));
            // Exactly one private key after one request: the constructor emptied the token, so
            // this shows that createcsr left its new key on it.
            Assert.Equal(1, TestToken.Use(session => TestToken.Find(session, CKO.CKO_PRIVATE_KEY).Count));
        }

        [Fact]
        public void CreatecsrOnATokenSignsAnEcdsaRequest()
        {
            // keyType=ecdsa with a curve OID, which the assertions below expect back as SecP256r1
            // with an ECDSA-with-SHA256 signature.
            Pkcs10CertificationRequest request = Request(TestToken.Csp + "&DN=2&" + Fields + "&PIN=" + TestToken.Pin + "&keyType=ecdsa&ecParamsOid=1.2.840.10045.3.1.7");

            Assert.Equal(SecObjectIdentifiers.SecP256r1, ((ECPublicKeyParameters)request.GetPublicKey()).PublicKeyParamSet);
            Assert.Equal(X9ObjectIdentifiers.ECDsaWithSha256, request.SignatureAlgorithm.Algorithm);
            // An empty attribute set: no names were asked for.
            Assert.Equal(0, request.GetCertificationRequestInfo().Attributes.Count);
        }

        [Fact]
        public void InstallcertPutsTheCertificateOnTheTokenNextToItsKeyOnce()
        {
            string install = "installcert/?" + TestToken.Csp + "&PIN=" + TestToken.Pin + "&cert=";
            // A certificate for a key the token does not hold.
            string stranger = Convert.ToBase64String(TestToken.Issue("CN=Stranger", TestToken.NewRsaKey().Public).GetEncoded());
            // A certificate whose public key matches nothing on the token is refused with "5".
            Assert.Equal("5", Service.Get(install + Uri.EscapeDataString(stranger)));

            Pkcs10CertificationRequest request = Request(TestToken.Csp + "&DN=2&" + Fields + "&PIN=" + TestToken.Pin);
            byte[] certificate = TestToken.Issue("CN=John Doe,C=AZ", request.GetPublicKey()).GetEncoded();
            // Sent as PEM with armour lines, while the stranger above was bare base64, so both
            // forms are exercised.
            string pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate) + "\n-----END CERTIFICATE-----";
            Assert.Equal("0", Service.Get(install + Uri.EscapeDataString(pem)));

            TestToken.Use(session =>
            {
                IObjectHandle stored = TestToken.Find(session, CKO.CKO_CERTIFICATE).Single();
                IObjectHandle key = TestToken.Find(session, CKO.CKO_PRIVATE_KEY).Single();
                var values = session.GetAttributeValue(stored, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                Assert.Equal(certificate, values[0].GetValueAsByteArray());
                // The stored certificate's CKA_ID must equal the private key's CKA_ID; that shared
                // ID is what ties the two together on the token.
                Assert.Equal(session.GetAttributeValue(key, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray(), values[1].GetValueAsByteArray());
                return 0;
            });
            // Installing the same certificate a second time answers "4".
            Assert.Equal("4", Service.Get(install + Uri.EscapeDataString(pem)));
        }

        [Fact]
        public void CreatecsrInAWindowsProviderMakesARequestWithTheExtensions()
        {
            // Values may hold '/' and '=': the query is put back together before it is read. They
            // may hold ',', ';' and '"' too.
            Pkcs10CertificationRequest request = Request(WindowsCsp + "&DN=2&" + Fields.Replace("CN=John%20Doe", "CN=Doe%2C%20%22John%22%3B/1=1") + "&dnsNames=a.example,b.example&ipAddresses=127.0.0.1");

            // Written order, without O and OU for DN=2.
            Assert.Equal(new[] { "Doe, \"John\";/1=1", "AZE123", "john@example.com", "John", "Doe", "AZ", "2" }, Subject(request));
            // Checks the attribute type as well as the value: the fifth entry, "Doe", must be
            // encoded as Surname.
            Assert.Equal(X509Name.Surname, request.GetCertificationRequestInfo().Subject.GetOidList()[4]);
            Assert.Equal(2048, ((RsaKeyParameters)request.GetPublicKey()).Modulus.BitLength);
            Assert.Equal(PkcsObjectIdentifiers.Sha256WithRsaEncryption, request.SignatureAlgorithm.Algorithm);

            X509Extensions extensions = RequestedExtensions(request);
            // The expected value is compared as an encoded bit string, so any extra or missing
            // usage bit fails.
            Assert.Equal(new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment),
                KeyUsage.GetInstance(extensions.GetExtension(X509Extensions.KeyUsage).GetParsedValue()));
            Assert.Equal(new[] { KeyPurposeID.IdKPClientAuth }, ExtendedKeyUsage.GetInstance(extensions.GetExtension(X509Extensions.ExtendedKeyUsage).GetParsedValue()).GetAllUsages().Cast<object>());
            Assert.Equal(San, GeneralNames.GetInstance(extensions.GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue()));
        }

        [Fact]
        public void InstallcertInAWindowsProviderAddsToTheUsersStoreWithTheRequestsKey()
        {
            Pkcs10CertificationRequest request = Request(WindowsCsp + "&DN=2&" + Fields);
            byte[] certificate = TestToken.Issue("CN=Windows User,C=AZ", request.GetPublicKey()).GetEncoded();
            Assert.Equal("0", Service.Get("installcert/?" + WindowsCsp + "&cert=" + Uri.EscapeDataString(Convert.ToBase64String(certificate))));

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2 installed = store.Certificates.Cast<X509Certificate2>().Single(stored => stored.RawData.SequenceEqual(certificate));
            Assert.True(installed.HasPrivateKey);
            // Comparing the public halves as XML shows that the store linked the certificate to
            // the key pair made for the request, not merely to some key.
            Assert.Equal(installed.PublicKey.Key.ToXmlString(false), installed.PrivateKey.ToXmlString(false));
            store.Remove(installed);
            store.Close();

            // A certificate for a key no request was made for.
            byte[] stranger = TestToken.Issue("CN=Stranger,C=AZ", TestToken.NewRsaKey().Public).GetEncoded();
            // Unlike the token, the Windows provider answers "500" both for a key it does not hold
            // and for text that is not a certificate.
            Assert.Equal("500", Service.Get("installcert/?" + WindowsCsp + "&cert=" + Uri.EscapeDataString(Convert.ToBase64String(stranger))));
            Assert.Equal("500", Service.Get("installcert/?" + WindowsCsp + "&cert=notacert"));
        }
    }
}
