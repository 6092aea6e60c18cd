/*
 * Runs an HttpListener on a free loopback port and answers requests one at a time on a background
 * thread from the Files dictionary, keyed by path without its leading slash. Before answering, it
 * copies the request's body, content type and Cookie header into public fields. Found files get a
 * Set-Cookie of SessionCookie, and any other path gets 404. Dispose closes the listener, which
 * ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UpdateApp.Tests
{
    /// <summary>An HTTP server on 127.0.0.1 for one test, on a port of its own: serves Files by name and notes the last request.</summary>
    sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Keys are request paths without the leading slash, such as sub/updtest_b.txt.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Url;
        /// <summary>
        /// A fresh GUID per server lets a test find its own cookie among those sent back.
        /// </summary>
        public readonly string SessionCookie = "session=" + Guid.NewGuid().ToString("N");
        public string Body, ContentType, Cookie;
        private readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            // HttpListener prefixes must end in a slash, which also lets callers append file names
            // directly.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // As a background thread it does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Port 0 asks the OS for any free port. The listener is stopped at once so the caller
            // can bind that port.
            TcpListener vListener = new TcpListener(IPAddress.Loopback, 0);
            vListener.Start();
            int vPort = ((IPEndPoint)vListener.LocalEndpoint).Port;
            vListener.Stop();
            return vPort;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext vContext = listener.GetContext();
                    // Each request overwrites these fields, so they describe only the latest
                    // request.
                    Body = new StreamReader(vContext.Request.InputStream).ReadToEnd();
                    ContentType = vContext.Request.ContentType;
                    Cookie = vContext.Request.Headers["Cookie"];
                    byte[] vData;
                    if (Files.TryGetValue(vContext.Request.Url.AbsolutePath.TrimStart('/'), out vData))
                    {
                        vContext.Response.Headers.Add("Set-Cookie", SessionCookie);
                        vContext.Response.ContentLength64 = vData.Length;
                        vContext.Response.OutputStream.Write(vData, 0, vData.Length);
                    }
                    else
                        vContext.Response.StatusCode = 404;
                    vContext.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
