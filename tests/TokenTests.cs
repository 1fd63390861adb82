/*
 * Calls the token endpoints through Service with TestToken's provider and PIN, and reads the JSON
 * answers into TokenInfoResp or ProofResp. Certificates are put on the token by TestToken.Store
 * with fresh keys, so none of them is linked to a private key. The subject names chosen decide how
 * the service treats each certificate, with the two authority names standing for CA certificates.
 * One test points SOFTHSM2_CONF at an empty token folder and restores it afterwards.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace RequestGenerator.Tests
{
    /// <summary>
    /// Token jobs on the SoftHSM token, always with the right PIN so that no dialog opens. Each test
    /// starts on an empty token.
    /// </summary>
    public class TokenTests
    {
        private const string RootCA = "CN=AZ Root Authority (RCA),C=AZ";
        private const string PolicyCA = "CN=AZ Policy Authority (PCA),C=AZ";
        /// <summary>
        /// SERIALNUMBER=AZE123 comes back as CertSubjectSerialNumber from tokeninfowithcert.
        /// </summary>
        private const string User = "CN=John Doe,SERIALNUMBER=AZE123,O=Org,C=AZ";

        public TokenTests()
        {
            TestToken.Clear();
        }

        private static TokenInfoResp Info(string job)
        {
            return JsonConvert.DeserializeObject<TokenInfoResp>(Service.Get(job + "/?" + TestToken.Csp + "&PIN=" + TestToken.Pin));
        }

        private static void StoreCertificate(string subject)
        {
            TestToken.Store(TestToken.Issue(subject, TestToken.NewRsaKey().Public));
        }

        [Fact]
        public void TokenserialGivesTheTokensSerial()
        {
            string serial = TestToken.Serial();
            Assert.NotEqual("", serial);
            // tokenserial and tokenserialexists both answer the trimmed serial that is read
            // directly from the token.
            Assert.Equal(serial, Service.Get("tokenserial/?" + TestToken.Csp));
            Assert.Equal(serial, Service.Get("tokenserialexists/?" + TestToken.Csp));
            // A Windows provider has no token to read.
            Assert.Equal("", Service.Get("tokenserialexists/?CSP=Microsoft%20Strong%20Cryptographic%20Provider"));
        }

        [Fact]
        public void TokeninfoLogsInWithTheGivenPin()
        {
            TokenInfoResp info = Info("tokeninfo");
            Assert.Equal(0, info.ErrorCode);
            Assert.Equal(TestToken.Serial(), info.TokenSerial);
            Assert.Equal(TestToken.Pin, info.TokenPIN);
            Assert.False(info.CertExists);
        }

        [Fact]
        public void WithNoTokenReadyTheChecksAnswerAnErrorAndNoSerial()
        {
            // SoftHSM with no token made shows one slot with a token that is not initialised.
            string conf = Environment.GetEnvironmentVariable("SOFTHSM2_CONF");
            string empty = Path.Combine(Path.GetTempPath(), "rg-no-token");
            Directory.CreateDirectory(empty);
            // The configuration names the empty folder as the token store with the file backend;
            // the folder is reused across runs.
            File.WriteAllText(Path.Combine(empty, "softhsm2.conf"), "directories.tokendir = " + empty + "\nobjectstore.backend = file\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(empty, "softhsm2.conf"));
            try
            {
                TokenInfoResp info = Info("tokeninfo");
                Assert.Equal(500, info.ErrorCode);
                Assert.Contains("CKR_TOKEN_NOT_RECOGNIZED", info.ErrorMessage);
                Assert.Equal("", info.TokenPIN);
                Assert.Equal("", Service.Get("tokenserialexists/?" + TestToken.Csp));
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave later tests on the
                // empty token.
                Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            }
        }

        [Fact]
        public void TokeninfoTellsOfACertificateOtherThanTheRoot()
        {
            StoreCertificate(RootCA);
            // A root authority certificate on its own does not count for CertExists.
            Assert.False(Info("tokeninfo").CertExists);

            StoreCertificate(User);
            TokenInfoResp info = Info("tokeninfo");
            Assert.Equal(0, info.ErrorCode);
            Assert.True(info.CertExists);
        }

        [Fact]
        public void TokeninfowithcertOnATokenWithNoCertificateGives4()
        {
            // On an empty token, tokeninfowithcert answers 4 with a message in Azerbaijani
            // followed by its English version in brackets.
            TokenInfoResp info = Info("tokeninfowithcert");
            Assert.Equal(4, info.ErrorCode);
            Assert.Equal("Tokendə sertifikat tapılmadı. (No certificate found in the token)", info.ErrorMessage);
        }

        [Fact]
        public void TokeninfowithcertReadsTheOneUserCertificateBesideTheCAs()
        {
            StoreCertificate(RootCA);
            StoreCertificate(User);
            // Store order puts the user certificate between the two CA certificates, so the
            // service has to pick it by its name, not by its position.
            StoreCertificate(PolicyCA);

            TokenInfoResp info = Info("tokeninfowithcert");
            Assert.Equal(0, info.ErrorCode);
            Assert.True(info.CertExists);
            Assert.Equal("John Doe", info.CertSubjectCN);
            Assert.Equal("AZE123", info.CertSubjectSerialNumber);
            Assert.Equal("Test CA", info.CertIssuerCN);
            Assert.Equal("Tests", info.CertIssuerOrgUnit);
            Assert.True(info.CertIsValidNow);
            Assert.True(info.CertHasDocumentSigningEKU);
            Assert.Contains("1.3.6.1.5.5.7.3.2", info.CertExtendedKeyUsages);
            var certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(Convert.FromBase64String(info.CertBodyBase64));
            // CertSerialNo is the serial in upper-case hexadecimal without leading zeros, as
            // BigInteger.ToString(16) gives it.
            Assert.Equal(certificate.SerialNumber.ToString(16).ToUpperInvariant(), info.CertSerialNo);

            // A second non-CA certificate makes the choice ambiguous, so the same job now answers
            // 4 with a different message.
            StoreCertificate("CN=Jane Doe,C=AZ");
            info = Info("tokeninfowithcert");
            Assert.Equal(4, info.ErrorCode);
            Assert.Equal("Tokendə bir sertifikat olmalıdır. (Token must contain one certificate)", info.ErrorMessage);

            // A certificate with no extended key usage extension lists none.
            TestToken.Clear();
            // false leaves out the extended key usage extension; the list then comes back empty
            // rather than null.
            TestToken.Store(TestToken.Issue(User, TestToken.NewRsaKey().Public, false));
            info = Info("tokeninfowithcert");
            Assert.Equal(0, info.ErrorCode);
            Assert.Empty(info.CertExtendedKeyUsages);
            Assert.False(info.CertHasDocumentSigningEKU);
        }

        [Fact]
        public void SigndataPassesTheTokenCheckThroughAndTellsWhenSigningFails()
        {
            // The data is base64 encoded and then URL escaped, because base64 can hold '+', '/'
            // and '='.
            string job = "signdata/?" + TestToken.Csp + "&PIN=" + TestToken.Pin + "&data=" + Uri.EscapeDataString(Convert.ToBase64String(new byte[] { 104, 105 }));
            ProofResp proof = JsonConvert.DeserializeObject<ProofResp>(Service.Get(job));
            // With no certificate on the token, signdata passes the 4 from the token check through
            // as its own error code.
            Assert.Equal(4, proof.ErrorCode);

            // Mono has no certificate picker, so SignedCms cannot pick the token's certificate.
            StoreCertificate(User);
            proof = JsonConvert.DeserializeObject<ProofResp>(Service.Get(job));
            // Once a certificate is present the token check passes, and the signing failure
            // described above gives 500 with an Azerbaijani message prefix.
            Assert.Equal(500, proof.ErrorCode);
            Assert.StartsWith("İmzalamada səhv oldu: ", proof.ErrorMessage);
        }
    }
}
