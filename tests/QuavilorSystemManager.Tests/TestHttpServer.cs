/*
 * A minimal HTTP server for tests. The constructor binds a free loopback port and queues one
 * BeginGetContext. Serve ends that wait and queues the next one before answering, so further
 * requests keep being accepted. It then records Authorization and writes Body with Status, both
 * read at answer time, so a test can change them between requests. Dispose closes the listener;
 * the pending EndGetContext then throws and Serve returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavilorSystemManager.Tests
{
    /// <summary>
    /// Answers every request on a free loopback port with Status and Body, and keeps the last
    /// request's Authorization header.
    /// </summary>
    public class TestHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public int Status = 200;
        public string Body = "";
        public string Authorization;
        public string Url { get; }

        public TestHttpServer()
        {
            Url = "http://127.0.0.1:" + FreePort();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        private void Serve(IAsyncResult ar)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(ar); }
            catch (Exception) { return; }
            listener.BeginGetContext(Serve, null);
            Authorization = context.Request.Headers["Authorization"];
            byte[] bytes = Encoding.UTF8.GetBytes(Body);
            context.Response.StatusCode = Status;
            // The length is the UTF-8 byte count, which can differ from the string's length.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener
            // can bind the same port.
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
}
