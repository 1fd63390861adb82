/*
 * Starts one WebServer for the whole test run on the first use of Url, and wraps HttpWebRequest so
 * tests can read any answer as text. StartServer finds a free port by binding a TcpListener to
 * port 0 and then releasing it. Parallel tests are turned off for the assembly, so tests that
 * share this server and the token run one at a time.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RequestGenerator.Tests
{
    /// <summary>
    /// The program's endpoints as a page reaches them: WebServer answering with Program.SendResponse,
    /// on a free local port (plain HTTP, so no listener certificate is needed).
    /// </summary>
    static class Service
    {
        public static readonly string Url = StartServer();

        private static string StartServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://localhost:" + port + "/ecbarrg/";
            WebServer ws = new WebServer(Program.SendResponse, url);
            Assert.True(ws.started);
            ws.Run();
            return url;
        }

        public static HttpWebResponse Send(string path, string method = "GET", string origin = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + path);
            request.Method = method;
            request.Timeout = 120000;
            if (origin != null)
                request.Headers["Origin"] = origin;
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Error statuses such as 500 come back as a response instead of an exception, so
                // Get returns their body as well.
                return (HttpWebResponse)ex.Response;
            }
        }

        public static string Get(string path)
        {
            using (HttpWebResponse response = Send(path))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
