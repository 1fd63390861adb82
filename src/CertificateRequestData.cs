/*
 * Mutable property bag holding the key, signature-algorithm, subject-name and
 * subject-alternative-name settings for a certificate request, with no logic or validation of its
 * own.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace RequestGenerator {
    class CertificateRequestData {
        public CryptoServiceProvider CSP { get; set; }
        public KeyType KeyType { get; set; }
        /// <summary>
        /// No range is enforced here, so any int value is accepted.
        /// </summary>
        public int KeyLength { get; set; }
        public string EcParams { get; set; }
        public string SignatureAlgorithmName { get; set; }
        public string SignatureAlgorithmOid { get; set; }
        public int DN { get; set; }
        public string Surname { get; set; }
        public string Givenname { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public string SerialNumber { get; set; }
        public string CN { get; set; }
        public string OU { get; set; }
        public string O { get; set; }
        public string PIN { get; set; }
        public bool Exportable { get; set; }

        /// <summary>
        /// Both SAN lists may be null, since nothing here initializes them.
        /// </summary>
        public IList<string> SANDnsNames { get; set; }
        public IList<IPAddress> SANIpAddresses { get; set; }
    }
}
