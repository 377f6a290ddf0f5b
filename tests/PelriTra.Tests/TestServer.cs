/*
 * Test helpers: a local HTTP listener that answers on a background thread, a way to find an open
 * port for it, and a base class that gives each test its own settings folder. The assembly
 * attribute stops tests from running in parallel, and the environment variable set for each test
 * applies to the whole process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorneTia.Tests
{
    /// <summary>
    /// A listener on this machine that gives every request the same status and body, and keeps
    /// the last request's path and body for the test to check.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string LastPath;
        public string LastBody;

        public TestServer(string prefix, int status, string body)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Requests are served one at a time. Once Dispose closes the listener, GetContext
            // throws, and the empty catch ends the thread without an error.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        // Both fields are set before the response is closed, so once a client has
                        // its answer the fields hold that request's values.
                        using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                            LastBody = reader.ReadToEnd();
                        LastPath = ctx.Request.Url.AbsolutePath;
                        byte[] data = Encoding.UTF8.GetBytes(body);
                        ctx.Response.StatusCode = status;
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Port 0 makes the OS choose an unused port. The code reads it from the bound
            // endpoint, then frees it for the caller.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Points the settings folder (ApplicationData, XDG_CONFIG_HOME under Mono) at a new
    /// temporary folder for each test.
    /// </summary>
    public abstract class SettingsFolderTest : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a new
        /// folder.
        /// </summary>
        protected readonly string TempDir = Path.Combine(Path.GetTempPath(), "pelritra-tests-" + Guid.NewGuid().ToString("N"));

        protected SettingsFolderTest()
        {
            Directory.CreateDirectory(TempDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir);
        }

        public void Dispose()
        {
            try { Directory.Delete(TempDir, true); } catch { }
        }
    }
}
