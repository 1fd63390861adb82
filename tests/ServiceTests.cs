/*
 * Checks the fixed endpoints (version strings, status page, provider lists), the cross-origin
 * headers that WebServer adds, Program.RemoveSensitiveInfo, and WebServer's own error handling.
 * The provider-list tests expect the providers installed on the machine running them, with exact
 * counts. The WebServer tests build a second listener next to Service's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Xunit;

namespace RequestGenerator.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void VersionGivesTheApiVersion()
        {
            Assert.Equal("2.1", Service.Get("version"));
        }

        [Fact]
        public void VersionexGivesAProductVersionThatParses()
        {
            Assert.Equal(new Version(2, 1, 0), new Version(Service.Get("versionex")));
        }

        [Fact]
        public void AnyOtherPathGivesTheStatusPage()
        {
            string page = Service.Get("anything");
            Assert.StartsWith("<HTML><BODY>E-IXSABEX DRAVONIA Request Generator 2.1.0 started at ", page);
        }

        [Fact]
        public void PreflightIsAnsweredEmptyAndAllowsTheOrigin()
        {
            // Built by hand because Service.Send sets only Origin, not the preflight request
            // headers.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Service.Url + "createcsr/");
            request.Method = "OPTIONS";
            request.Headers["Origin"] = "https://portal.example";
            request.Headers["Access-Control-Request-Method"] = "POST";
            request.Headers["Access-Control-Request-Headers"] = "content-type";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // WebServer passes OPTIONS on to the responder, so this shows that the responder's
                // answer to a preflight is empty.
                Assert.Equal(0, response.ContentLength);
                Assert.Equal("https://portal.example", response.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("POST", response.Headers["Access-Control-Allow-Methods"]);
                Assert.Equal("content-type", response.Headers["Access-Control-Allow-Headers"]);
            }
            // Origin is echoed on ordinary requests too, not only on preflights.
            using (HttpWebResponse response = Service.Send("version", origin: "https://portal.example"))
            {
                Assert.Equal("https://portal.example", response.Headers["Access-Control-Allow-Origin"]);
            }
        }

        [Fact]
        public void CsplistallGivesEveryInstalledProviderLegacyAndCng()
        {
            List<string> providers = JsonConvert.DeserializeObject<List<string>>(Service.Get("csplistall"));
            Assert.Equal(new[] {
                "Advanced Card Systems CSP v4.6",
                "Microsoft Base Cryptographic Provider v1.0",
                "Microsoft Enhanced RSA and AES Cryptographic Provider",
                "Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)",
                "Microsoft Strong Cryptographic Provider",
                "eToken Base Cryptographic Provider" }, providers.GetRange(0, 6));
            // Ten in all: the six above plus four more, two of which are checked by name.
            Assert.Equal(10, providers.Count);
            Assert.Contains("Microsoft Software Key Storage Provider", providers);
            Assert.Contains("Microsoft Primitive Provider", providers);
        }

        [Fact]
        public void CsplistRenamesAcsVersionsAndLeavesOutUnlistedProviders()
        {
            List<string> providers = JsonConvert.DeserializeObject<List<string>>(Service.Get("csplist"));
            // csplist lists the v4.6 provider under the v4.0 name and puts it first.
            Assert.Equal("Advanced Card Systems CSP v4.0", providers[0]);
            Assert.DoesNotContain("Advanced Card Systems CSP v4.6", providers);
            Assert.DoesNotContain("Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)", providers);
            Assert.DoesNotContain("Microsoft Primitive Provider", providers);
            Assert.Contains("Microsoft Software Key Storage Provider", providers);
            // Eight: the ten from csplistall less the prototype and the primitive provider; the
            // renamed entry replaces the original, so it does not change the count.
            Assert.Equal(8, providers.Count);
        }

        [Fact]
        public void RemoveSensitiveInfoMasksSerialNumberAndPin()
        {
            // Only the values are replaced, by four asterisks whatever their length, and the other
            // fields stay in place.
            Assert.Equal("https://localhost:8082/ecbarrg/createcsr/?CN=A&serialnumber=****&PIN=****&O=B",
                Program.RemoveSensitiveInfo("https://localhost:8082/ecbarrg/createcsr/?CN=A&serialnumber=AZE123&PIN=1234&O=B"));
            // The value runs to the next '&' or the end, and a PIN at the end is masked too.
            Assert.Equal("x/?CSP=y&PIN=****", Program.RemoveSensitiveInfo("x/?CSP=y&PIN=12/34"));
        }

        [Fact]
        public void WebServerAnswers500WhenTheResponderThrowsAndGoesOn()
        {
            int calls = 0;
            // Same port as Service's listener but a different path, so both listeners run side by
            // side without needing a second free port.
            string url = Service.Url.Replace("/ecbarrg/", "/failing/");
            WebServer ws = new WebServer((request, response) =>
            {
                // calls++ == 0 is true only for the first request, so the first answer is a 500
                // and the second is the responder's "ok".
                if (calls++ == 0)
                    throw new InvalidOperationException("boom");
                return "ok";
            }, url);
            Assert.True(ws.started);
            ws.Run();
            try
            {
                WebException ex = Assert.Throws<WebException>(() => new WebClient().DownloadString(url));
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)ex.Response).StatusCode);
                Assert.Equal("ok", new WebClient().DownloadString(url));
            }
            finally
            {
                // Stopping in finally frees the prefix even when an assertion fails.
                ws.Stop();
            }
        }

        [Fact]
        public void WebServerIsNotStartedWhenItCannotListen()
        {
            // A prefix without a scheme and a trailing slash is rejected when it is added, so the
            // constructor catches the error and started stays false.
            Assert.False(new WebServer((request, response) => "", "not a prefix").started);
        }
    }
}
