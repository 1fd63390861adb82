/*
 * Serves HTTP requests on the given prefixes by handing each one to a single responder function
 * and sending back the string it returns as a UTF-8 body. The constructor starts listening and
 * records success in started instead of throwing. Run then blocks one pool thread on GetContext
 * and queues each request to Answer on another, so the responder may run for several requests at
 * once. Stop makes the blocked GetContext fail, which ends that loop.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace RequestGenerator
{
    /// <summary>
    /// Local HTTP(S) listener. Every request is answered on the thread pool with the text the
    /// responder function returns, and every answer allows calls from other origins.
    /// </summary>
    class WebServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, HttpListenerResponse, string> _responderMethod;

        public bool started = false;

        public WebServer(Func<HttpListenerRequest, HttpListenerResponse, string> method, params string[] prefixes)
        {
            _responderMethod = method;
            try
            {
                foreach (string prefix in prefixes)
                    _listener.Prefixes.Add(prefix);

                _listener.Start();
                started = true;
            }
            catch (Exception ex)
            {
                // A malformed prefix or a port already in use is logged here and shows only as
                // started being false. Run on such a server queues a loop that exits at once,
                // because IsListening is false.
                Log.AddError("Exception", "Exception accured in WebServer start", ex.Message + " " + ex.StackTrace);
                started = false;
            }
        }

        public void Run()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = _listener.GetContext();
                    }
                    catch
                    {
                        // The listener was stopped.
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(Answer, ctx);
                }
            });
        }

        private void Answer(object state)
        {
            HttpListenerContext ctx = (HttpListenerContext)state;
            try
            {
                ctx.Response.AddHeader("Access-Control-Allow-Origin", ctx.Request.Headers["Origin"] ?? "*");
                if (ctx.Request.HttpMethod == "OPTIONS")
                {
                    ctx.Response.AddHeader("Access-Control-Allow-Methods", ctx.Request.Headers["Access-Control-Request-Method"] ?? "GET, POST");
                    if (ctx.Request.Headers["Access-Control-Request-Headers"] != null)
                        ctx.Response.AddHeader("Access-Control-Allow-Headers", ctx.Request.Headers["Access-Control-Request-Headers"]);
                }

                // OPTIONS requests reach the responder too, so the body of a preflight is whatever
                // the responder returns.
                string rstr = _responderMethod(ctx.Request, ctx.Response);
                byte[] buf = Encoding.UTF8.GetBytes(rstr);
                ctx.Response.ContentEncoding = Encoding.UTF8;
                // The length counts bytes, not characters: each 'ə' in the text adds two bytes but
                // only one character.
                ctx.Response.ContentLength64 = buf.Length;
                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
            }
            catch (Exception ex)
            {
                Log.AddError("Exception", "Exception accured in WebServer request handling", ex.Message + " " + ex.StackTrace);
                try
                {
                    // Setting the status throws once the headers have gone out, as when the body
                    // write itself failed, so that case is ignored.
                    ctx.Response.StatusCode = 500;
                }
                catch { }
            }
            finally
            {
                // Closing the stream always sends the response; when the responder threw, this is
                // a 500 with an empty body.
                ctx.Response.OutputStream.Close();
            }
        }

        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
