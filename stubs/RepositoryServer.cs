// A stand-in for the vendor's package repository and account server, which can't be had: an
// HttpListener on 127.0.0.1 that answers each GET with the file at that path under the folder it
// is given (404 when there is none) and saves each POST body to that path. It holds no data of
// its own; profiles and packages come only from the files a test writes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class RepositoryServer : IDisposable
    {
        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();

        public RepositoryServer(string root)
        {
            _root = root;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The value to give the FennotraRepo variable.
        /// </summary>
        public string Address { get; }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    string path = Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                    if (context.Request.HttpMethod == "POST")
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (FileStream file = File.Create(path))
                        {
                            context.Request.InputStream.CopyTo(file);
                        }
                    }
                    else if (File.Exists(path))
                    {
                        byte[] body = File.ReadAllBytes(path);
                        response.ContentLength64 = body.Length;
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
