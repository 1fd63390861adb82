/*
 * Serves requests on a localhost HTTPS prefix through WebServer, answering queries about crypto
 * providers and tokens, signing data, creating certificate requests and installing certificates.
 * Main hides the console unless the first argument is "visible". If another process with the same
 * name is running, it does a blocking update check and exits; otherwise it starts an asynchronous
 * update check and hands SendResponse to WebServer until Enter is pressed. SendResponse splits the
 * request URL on slashes, using segment 4 to pick the operation and segment 5 as the query string,
 * which GetQueryParameters turns into a dictionary. PKCS11 providers go to CertBouncyCastle and
 * the others, where handled, to CertMicrosoft. Failures are logged and answered with an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace RequestGenerator
{
    class Program
    {
        [DllImport("kernel32.dll")]
        public extern static IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        static String versionUrl = "https://updates.example/rg_version.txt";
        static String appDownloadUrl = "https://updates.example/Software/GeneratorMicrosoft";
        /// <summary>
        /// Returned as-is by the version route. It is separate from the file product version that
        /// versionex reports.
        /// </summary>
        static String apiversion = "2.1";
        static String port = "8082";


        /// <summary>
        /// Set at type load and set again once the server has started. Shown on the fallback HTML
        /// page.
        /// </summary>
        static DateTime startTime = DateTime.Now;

        static String url = "https://localhost:" + port + "/ecbarrg/";

        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Boolean runhidden = true;
            // Only the first argument is checked, and the comparison ignores case.
            if (args.Length > 0 && args[0].ToLower() == "visible")
                runhidden = false;
            if (runhidden)
            {
                IntPtr hWnd = GetConsoleWindow();
                // A show command of zero hides the console window.
                ShowWindow(hWnd, 0);
            }

            // The count includes the current process, so a second instance only runs a blocking
            // update check and returns without starting a server.
            if (IsApplicationAlreadyRunning())
            {
                Console.WriteLine(string.Format("E-IXSABEX DRAVONIA Request Generator is already running"));
                try
                {
                    // Unlike CheckVersion, this check is synchronous, so any update dialog is
                    // answered before this instance exits.
                    HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(versionUrl);
                    using (StreamReader streamReader = new StreamReader(myReq.GetResponse().GetResponseStream()))
                    {
                        Version newVersion = new Version(streamReader.ReadToEnd());
                        // ProductVersion must also parse as a Version. If it carries extra text,
                        // the constructor throws and the catch below logs it.
                        Version currentVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion);
                        // Versions compare field by field, so 1.10 counts as newer than 1.9.
                        if (newVersion > currentVersion)
                        {
                            SetForegroundWindow(GetConsoleWindow());
                            DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(string.Format("Siz Sorğu generatoru proqramının köhnə {0} versiyasını istifadə edirsiniz. Yeni {1} versiyasına yeniləmək istəyirsiniz?", currentVersion, newVersion), "E-IXSABEX DRAVONIA Sorğu Generatoru yeni versiya", MessageBoxButtons.YesNo);
                            if (dialogResult == DialogResult.Yes)
                            {
                                // Opens the download address only when the user answers Yes.
                                System.Diagnostics.Process.Start(appDownloadUrl);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in CheckVersion sync", ex.Message + " " + ex.StackTrace);
                }
                return;
            }

            // Does not wait for the result. The callback may show its dialog later, while the
            // server is already running.
            CheckVersion();

            try
            {
                // SendResponse becomes the handler for every request. started reports whether the
                // listener could be opened.
                WebServer ws = new WebServer(SendResponse, url);

                if (ws.started)
                {
                    // Run returns, so requests are served in the background while the main thread
                    // waits on ReadLine below.
                    ws.Run();

                    startTime = DateTime.Now;

                    Log.Add("Start", "Request generator started", "");
                    Console.WriteLine(string.Format("E-IXSABEX DRAVONIA Request Generator " + GetAppFullVersion() + " started at {0}", startTime));
                    Console.WriteLine("Listening to " + url);
                    Console.WriteLine("Press enter to quit");
                    // Pressing Enter stops the server, and Main returns.
                    Console.ReadLine();
                    ws.Stop();
                }
                else
                {
                    Log.Add("Error", "Could not start Request generator", "");
                    Console.WriteLine(string.Format("Error! Could not start E-IXSABEX DRAVONIA Request Generator " + GetAppFullVersion()));
                    Console.WriteLine("Press enter to quit");
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                Log.AddError("Exception", "Exception accured in Main", ex.Message + " " + ex.StackTrace);
                Console.WriteLine();
                Console.WriteLine("Exception: " + ex.Message);
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Masks the value of every serialnumber= and PIN= parameter up to the next '&amp;', so
        /// "x?PIN=1234&amp;a=1" becomes "x?PIN=****&amp;a=1". Matching is case-sensitive. Each
        /// whole match is swapped with string.Replace, so every identical occurrence in the text
        /// changes too.
        /// </summary>
        public static string RemoveSensitiveInfo(string s)
        {
            String result = s;
            try
            {
                var serregex = @"serialnumber=([^&]+)";
                
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(s, serregex))
                {
                    string mstr = match.Value;
                    string subMstr = match.Groups[1].Value;
                    string replaceStr = mstr.Replace(subMstr, "****");
                    result = result.Replace(mstr, replaceStr);
                }

                var pinregex = @"PIN=([^&]+)";

                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(s, pinregex))
                {
                    string mstr = match.Value;
                    string subMstr = match.Groups[1].Value;
                    string replaceStr = mstr.Replace(subMstr, "****");
                    result = result.Replace(mstr, replaceStr);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// The returned string is the response body. The response object is only touched to set a
        /// JSON content type. OPTIONS requests get an empty body and skip logging and routing.
        /// </summary>
        public static string SendResponse(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod.Equals("OPTIONS"))
                return "";

            String fullurl = request.Url.ToString();
            // Only the copy that is logged and printed is masked. Routing below splits the raw URL
            // again, unmasked.
            fullurl = RemoveSensitiveInfo(fullurl);

            Log.Add("Request", "Received request", fullurl);
            // The console echo is cut to its first 1000 characters, followed by "...".
            Console.WriteLine("\n" + "Request (" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "):" + "\n" + (fullurl.Length > 1000 ? fullurl.Substring(0, 1000) + "..." : fullurl));

            String data = "";
            // The body is read in full for every request, but only signdata uses it, and only when
            // no data parameter is given.
            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                data = reader.ReadToEnd();
            }

            String[] urlParts = request.Url.ToString().Split('/');

            // Values containing '/' are split apart by the URL split. When segment 5 starts with
            // '?', the later segments are joined back, so "?data=ab" and "cd" become "?data=ab/cd"
            // again.
            if (urlParts.Length > 6 && urlParts[5].Substring(0, 1) == "?")
            {
                for (Int32 i = 6; i < urlParts.Length; i++)
                {
                    urlParts[5] += "/" + urlParts[i];
                }
            }

            // Route names must match exactly and in lowercase. Any path that matches none of them
            // gets the status page at the end.
            if (urlParts.Length > 4 && urlParts[4] == "version")
            {
                return GetVersion();
            }
            else if (urlParts.Length > 4 && urlParts[4] == "versionex")
            {
                return GetFullVersion();
            }
            else if (urlParts.Length > 4 && urlParts[4] == "csplist")
            {
                // Both provider routes return a JSON array of strings.
                List<string> providers = CryptoTools.GetExistingAllowedProviders();
                response.ContentType = "application/json";
                return Newtonsoft.Json.JsonConvert.SerializeObject(providers);
            }
            else if (urlParts.Length > 4 && urlParts[4] == "csplistall")
            {
                List<string> providers = CryptoTools.GetExistingProviders();
                response.ContentType = "application/json";
                return Newtonsoft.Json.JsonConvert.SerializeObject(providers);
            }
            else if (urlParts.Length > 5 && urlParts[4] == "tokenserial")
            {
                try
                {
                    // A missing CSP key throws KeyNotFoundException, which the catch turns into an
                    // empty answer.
                    Dictionary<String, String> variables = GetQueryParameters(urlParts[5]);

                    CryptoServiceProvider csp = CryptoServiceProviders.GetCSP(variables["CSP"]);
                    if (csp.ContainerType == ContainerType.PKCS11)
                    {
                        // tokenserial and tokenserialexists differ only in the Boolean passed to
                        // GetTokenSerial.
                        string tokenserial = CertBouncyCastle.GetTokenSerial(csp, true);
                        // NUL padding becomes spaces and is then trimmed, so "1234\0\0" is
                        // returned as "1234".
                        return tokenserial.Replace('\0', ' ').Trim();
                    }
                    else
                    {
                        // Providers that are not PKCS11 get an empty answer on every token route.
                        return "";
                    }

                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in tokenserial param handling", ex.Message + " " + ex.StackTrace);
                    Console.WriteLine();
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine();
                    return "";
                }
            }
            else if (urlParts.Length > 5 && urlParts[4] == "tokenserialexists")
            {
                try
                {
                    Dictionary<String, String> variables = GetQueryParameters(urlParts[5]);

                    CryptoServiceProvider csp = CryptoServiceProviders.GetCSP(variables["CSP"]);
                    if (csp.ContainerType == ContainerType.PKCS11)
                    {
                        string tokenserial = CertBouncyCastle.GetTokenSerial(csp, false);
                        return tokenserial.Replace('\0', ' ').Trim();
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in tokenserialexists param handling", ex.Message + " " + ex.StackTrace);
                    Console.WriteLine();
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine();
                    return "";
                }
            }
            else if (urlParts.Length > 5 && urlParts[4] == "tokeninfo")
            {
                try
                {
                    Dictionary<String, String> variables = GetQueryParameters(urlParts[5]);

                    CryptoServiceProvider csp = CryptoServiceProviders.GetCSP(variables["CSP"]);
                    if (csp.ContainerType == ContainerType.PKCS11)
                    {
                        String pin = "";
                        if (variables.ContainsKey("PIN"))
                            pin = variables["PIN"];
                        // PIN is optional, and an empty string is passed when it is absent. The
                        // result is returned as indented JSON.
                        return Newtonsoft.Json.JsonConvert.SerializeObject(CertBouncyCastle.GetTokenInfo(csp, pin, false), Newtonsoft.Json.Formatting.Indented);
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in tokeninfo param handling", ex.Message + " " + ex.StackTrace);
                    Console.WriteLine();
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine();
                    return "";
                }
            }
            else if (urlParts.Length > 5 && urlParts[4] == "tokeninfowithcert")
            {
                try
                {
                    Dictionary<String, String> variables = GetQueryParameters(urlParts[5]);

                    CryptoServiceProvider csp = CryptoServiceProviders.GetCSP(variables["CSP"]);
                    if (csp.ContainerType == ContainerType.PKCS11)
                    {
                        String pin = "";
                        if (variables.ContainsKey("PIN"))
                            pin = variables["PIN"];
                        // Same handling as tokeninfo, but the result comes from
                        // GetTokenInfoWithCert.
                        return Newtonsoft.Json.JsonConvert.SerializeObject(CertBouncyCastle.GetTokenInfoWithCert(csp, pin, false), Newtonsoft.Json.Formatting.Indented);
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in tokeninfowithcert param handling", ex.Message + " " + ex.StackTrace);
                    Console.WriteLine();
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine();
                    return "";
                }
            }
            else if (urlParts.Length > 5 && urlParts[4] == "signdata")
            {
                try
                {
                    Dictionary<String, String> variables = GetQueryParameters(urlParts[5]);

                    CryptoServiceProvider csp = CryptoServiceProviders.GetCSP(variables["CSP"]);

                    if (csp.ContainerType == ContainerType.PKCS11)
                    {
                        String pin = "";
                        if (variables.ContainsKey("PIN"))
                            pin = variables["PIN"];
                        String sourceData = "";
                        // A data query parameter takes precedence over the request body, which is
                        // used trimmed only when that parameter is absent.
                        if (variables.ContainsKey("data"))
                            sourceData = variables["data"];
                        else
                            sourceData = data.Trim();
                        return Newtonsoft.Json.JsonConvert.SerializeObject(CertBouncyCastle.SignData(csp, sourceData, pin, false), Newtonsoft.Json.Formatting.Indented);
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in signdata param handling", ex.Message + " " + ex.StackTrace);
                    Console.WriteLine();
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine();
                    return "";
                }
            }
            else if (urlParts.Length > 5 && urlParts[4] == "createcsr")
            {
                try
                {
                    Dictionary<String, String> variables = GetQueryParameters(urlParts[5]);

                    // The keys CSP, DN, surname, givenname, country, email, CN, OU and O are
                    // required. A missing key or a non-numeric DN throws, and the whole request
                    // answers empty. Unless overridden below, the defaults are a non-exportable
                    // 2048-bit RSA key.
                    CertificateRequestData cd = new CertificateRequestData()
                    {
                        KeyType = KeyType.RSA,
                        KeyLength = 2048,
                        CSP = CryptoServiceProviders.GetCSP(variables["CSP"]),
                        DN = Convert.ToInt32(variables["DN"]),
                        Surname = variables["surname"],
                        Givenname = variables["givenname"],
                        Country = variables["country"],
                        Email = variables["email"],
                        CN = variables["CN"],
                        OU = variables["OU"],
                        O = variables["O"],
                        PIN = variables.ContainsKey("PIN") ? variables["PIN"] : "",
                        Exportable = false,
                        SANDnsNames = new List<String>(),
                        SANIpAddresses = new List<IPAddress>(),
                        SignatureAlgorithmName = ""
                    };
                    
                    if (variables.ContainsKey("serialnumber"))
                    {
                        cd.SerialNumber = variables["serialnumber"];
                    }
                    if (variables.ContainsKey("keyType"))
                    {
                        // Any keyType other than exactly "ecdsa" falls back to RSA.
                        cd.KeyType = variables["keyType"] == "ecdsa" ? KeyType.ECDSA : KeyType.RSA;
                    }
                    if (variables.ContainsKey("keyLength"))
                    {
                        // keyLength replaces the 2048 default whatever the key type.
                        cd.KeyLength = Convert.ToInt32(variables["keyLength"]);
                    }
                    if (variables.ContainsKey("ecParamsOid"))
                    {
                        cd.EcParams = variables["ecParamsOid"];
                    }
                    // Exportable is set only by the exact value "1".
                    if (variables.ContainsKey("exportable") && variables["exportable"] == "1")
                    {
                        cd.Exportable = true;
                    }
                    if (variables.ContainsKey("dnsNames") && variables["dnsNames"].Trim() != "")
                    {
                        // Comma-separated names are trimmed one by one, so "a.com, b.com" gives
                        // "a.com" and "b.com".
                        cd.SANDnsNames = variables["dnsNames"].Split(',').Select(dns => dns.Trim()).ToList();
                    }
                    if (variables.ContainsKey("ipAddresses") && variables["ipAddresses"].Trim() != "")
                    {
                        // IP entries are not trimmed. One entry that IPAddress.Parse rejects
                        // throws, and the whole request answers empty.
                        foreach(String ip in variables["ipAddresses"].Split(','))
                        {
                            cd.SANIpAddresses.Add(IPAddress.Parse(ip));
                        }

                    }
                    if (variables.ContainsKey("signatureAlgorithmName"))
                    {
                        cd.SignatureAlgorithmName = variables["signatureAlgorithmName"];
                    }

                    Log.Add("CreateCSR", "Before CreateRequest");
                    
                    String cert;
                    // The provider's container type chooses which implementation builds the
                    // request.
                    if (cd.CSP.ContainerType == ContainerType.PKCS11)
                    {
                        cert = CertBouncyCastle.CreateRequest(cd);
                    }
                    else
                    {
                        cert = CertMicrosoft.CreateRequest(cd);
                    }
                    Log.Add("CreateCSR", "After CreateRequest");
                    return cert;
                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in createcsr param handling", ex.Message + " " + ex.StackTrace);
                    Console.WriteLine();
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine();
                    return "";
                }
            }
            else if (urlParts.Length > 5 && urlParts[4] == "installcert")
            {
                try
                {
                    Dictionary<String, String> variables = GetQueryParameters(urlParts[5]);

                    String pin = "";
                    if (variables.ContainsKey("PIN"))
                        pin = variables["PIN"];
                    // Here exportable defaults to true, unlike createcsr. When the key is present,
                    // only "1" keeps it true.
                    Boolean isExportable = true;
                    if (variables.ContainsKey("exportable"))
                    {
                        isExportable = variables["exportable"] == "1";
                    }

                    Log.Add("InstallCert", "Before InstallCert");
                    Int32 result;
                    CryptoServiceProvider csp = CryptoServiceProviders.GetCSP(variables["CSP"]);

                    if (csp.ContainerType == ContainerType.PKCS11)
                    {
                        // The exportable flag is passed only on the CertMicrosoft path.
                        result = CertBouncyCastle.InstallCert(csp, variables["cert"], pin);
                    }
                    else
                    {
                        result = CertMicrosoft.InstallCert(csp, variables["cert"], pin, isExportable);
                    }
                    Log.Add("InstallCert", "After InstallCert");

                    // The Int32 result is returned as decimal text.
                    return result.ToString();
                }
                catch (Exception ex)
                {
                    Log.AddError("Exception", "Exception accured in createcsr param handling", ex.Message + " " + ex.StackTrace);
                    Console.WriteLine();
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine();
                    return "";
                }
            }
            else
            {
                // Status page shown for the bare prefix and for any unknown route.
                return string.Format("<HTML><BODY>E-IXSABEX DRAVONIA Request Generator " + GetAppFullVersion() + " started at {0}</BODY></HTML>", startTime);
            }
        }

        /// <summary>
        /// Expects a leading '?' and drops its first character; an empty string makes Substring
        /// throw. The rest is split on '&amp;' and then on '=', so "?data=a=b&amp;PIN" gives data =
        /// "a=b" and PIN = "". A later duplicate key overwrites an earlier one. Values are
        /// unescaped with UnescapeDataString, which leaves '+' as it is; keys are not unescaped.
        /// </summary>
        private static Dictionary<String, String> GetQueryParameters(String queryString)
        {
            Dictionary<String, String> nvc = new Dictionary<String, String>();
            String[] parameters = queryString.Substring(1).Split('&');
            foreach (String parameter in parameters)
            {
                String[] v = parameter.Split('=');
                if (v.Length > 1)
                {
                    nvc[v[0]] = System.Uri.UnescapeDataString(v[1]);
                    // Each piece after the first '=' is unescaped on its own and joined back with
                    // '='.
                    for (int i = 2; i < v.Length; i++)
                    {
                        nvc[v[0]] = nvc[v[0]] + "=" + System.Uri.UnescapeDataString(v[i]);
                    }
                }
                else
                {
                    nvc[v[0]] = "";
                }
            }
            return nvc;
        }

        public static string GetVersion()
        {
            return apiversion;
        }

        public static string GetFullVersion()
        {
            return Program.GetAppFullVersion();
        }

        /// <summary>
        /// Compares processes by name only, and the current process is counted among them.
        /// </summary>
        private static bool IsApplicationAlreadyRunning()
        {
            return System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1;
        }

        /// <summary>
        /// Reads ProductVersion from the file version resource of the running assembly.
        /// </summary>
        public static string GetAppFullVersion()
        {
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
        }

        /// <summary>
        /// BeginGetResponse returns at once. Only errors raised while starting the request are
        /// caught here; the rest reach the callback.
        /// </summary>
        public static void CheckVersion()
        {
            try
            {
                HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(versionUrl);
                myReq.BeginGetResponse(new AsyncCallback(CheckVersionFinishWebRequest), myReq);
            }
            catch(Exception ex)
            {
                Log.AddError("Exception", "Exception accured in CheckVersion function", ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs on a callback thread when the response arrives. It applies the same comparison and
        /// dialog as the synchronous check in Main.
        /// </summary>
        public static void CheckVersionFinishWebRequest(IAsyncResult result)
        {
            try
            {
                HttpWebRequest myReq = (result.AsyncState as HttpWebRequest);
                HttpWebResponse response = (myReq.EndGetResponse(result) as HttpWebResponse);
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    Version newVersion = new Version(streamReader.ReadToEnd());
                    Version currentVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion);
                    if (newVersion > currentVersion)
                    {
                        SetForegroundWindow(GetConsoleWindow());
                        DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(string.Format("Siz Sorğu generatoru proqramının köhnə {0} versiyasını istifadə edirsiniz. Yeni {1} versiyasına yeniləmək istəyirsiniz?", currentVersion, newVersion), "E-IXSABEX DRAVONIA Sorğu Generatoru yeni versiya", MessageBoxButtons.YesNo);
                        if (dialogResult == DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(appDownloadUrl);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError("Exception", "Exception accured in CheckVersionFinishWebRequest function", ex.Message + " " + ex.StackTrace);
            }
        }
    }

    // Info about signature created
    public class ProofResp
    {
        /// <summary>
        /// The properties are public with get and set, so Json.NET reads and writes them under
        /// these exact names, keeping their mixed casing.
        /// </summary>
        public int ErrorCode { get; set; }
        public String ErrorMessage { get; set; }
        public String signature { get; set; }
        public String signerCert { get; set; }
        public DateTime createDate { get; set; }
    }

    // Token Info
    public class TokenInfoResp
    {
        public int ErrorCode { get; set; }
        public String ErrorMessage { get; set; }
        public String TokenSerial { get; set; }
        public Boolean CertExists { get; set; }
        public String TokenPIN { get; set; }
        public Boolean CertIsValidNow { get; set; }
        /// <summary>
        /// DateTime properties that are never assigned keep DateTime.MinValue.
        /// </summary>
        public DateTime CertIsValidNotBefore { get; set; }
        public DateTime CertIsValidNotAfter { get; set; }
        public String CertIssuerCN { get; set; }
        public String CertIssuerOrgUnit { get; set; }
        public String CertIssuerOrg { get; set; }
        public String CertIssuerCountry { get; set; }
        public String CertSubjectCN { get; set; }
        public String CertSubjectOrg { get; set; }
        public String CertSubjectOrgUnit { get; set; }
        public String CertSubjectSerialNumber { get; set; }
        public String CertSubjectEmail { get; set; }
        public String CertSubjectCountry { get; set; }
        public String CertSubjectGivenname { get; set; }
        public String CertSubjectSurname { get; set; }
        public String CertSubjectDnQualifier { get; set; }
        /// <summary>
        /// Stays null unless assigned, and Json.NET then writes it as null by default.
        /// </summary>
        public List<String> CertExtendedKeyUsages { get; set; }
        public Boolean CertHasDocumentSigningEKU { get; set; }
        public String CertSerialNo { get; set; }
        public String CertBodyBase64 { get; set; }
    }
}
