// Stand-in for SharePoint's page host, which cannot run here: it serves one web-part page on
// 127.0.0.1 through ASP.NET's own pipeline, at every web of the farm file, so that the parts are
// used the way a SharePoint user uses them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace WebPartHost
{
    /// <summary>
    /// Stands in for the page host, which serves the page of SPWebPartPageFile at every web of the
    /// farm file through ASP.NET's own pipeline. Main reads option pairs and copies the example
    /// farm and page files into App_Data if they are absent. It then starts an ASP.NET application
    /// domain in which RequestHost loads both files. Each HttpListener request becomes a
    /// WorkerRequest that HttpRuntime runs, and its status, headers and body are copied back. An
    /// unloaded domain is started again and the request is served once more.
    /// </summary>
    public static class Program
    {
        /// <summary>WebPartHost.exe [--port 8080] [--farm farm.xml] [--page page.xml]</summary>
        public static void Main(string[] args)
        {
            string root = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            int port = 8080;
            string farm = null, page = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--farm") farm = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--page") page = Path.GetFullPath(args[i + 1]);
                else throw new ArgumentException("Unknown option " + args[i]);
            }

            farm = farm ?? WorkingCopy(root, "farm.xml");
            page = page ?? WorkingCopy(root, "page.xml");
            RequestHost host = Start(root, farm, page);

            HttpListener listener = new HttpListener();
            // Only the loopback address is bound, so the page answers local requests only, unlike
            // a SharePoint web application served by IIS on its configured bindings.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(host, context);
                }
                catch (AppDomainUnloadedException)
                {
                    // ASP.NET unloads the application when web.config or bin/ changes: start it again.
                    host = Start(root, farm, page);
                    Serve(host, context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static RequestHost Start(string root, string farm, string page)
        {
            RequestHost host = (RequestHost)ApplicationHost.CreateApplicationHost(typeof(RequestHost), "/", root);
            host.Load(farm, page);
            return host;
        }

        /// <summary>A run works on a copy of the example file, never on the one that ships.</summary>
        private static string WorkingCopy(string root, string name)
        {
            string copy = Path.Combine(root, "App_Data", name);
            if (!File.Exists(copy))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(Path.Combine(root, "example", name), copy);
            }
            return copy;
        }

        private static void Serve(RequestHost host, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            List<string> headers = new List<string>();
            foreach (string name in request.Headers.AllKeys)
            {
                headers.Add(name);
                headers.Add(request.Headers[name]);
            }
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);

            // A web's own URL ("/", "/sub/") is its page.
            string path = request.Url.AbsolutePath;
            if (!Path.GetFileName(path).Contains("."))
                path = path.TrimEnd('/') + "/default.aspx";

            RequestHost.Response response = host.Process(request.HttpMethod, path, request.Url.Query.TrimStart('?'),
                headers.ToArray(), body.ToArray(), request.RemoteEndPoint.Address.ToString());
            context.Response.StatusCode = response.Status;
            for (int i = 0; i + 1 < response.Headers.Length; i += 2)
            {
                if (string.Equals(response.Headers[i], "Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(response.Headers[i], "Content-Type", StringComparison.OrdinalIgnoreCase))
                    context.Response.ContentType = response.Headers[i + 1];
                else
                    context.Response.AddHeader(response.Headers[i], response.Headers[i + 1]);
            }
            context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
        }
    }

    /// <summary>Lives in the ASP.NET application's domain and runs each request through HttpRuntime.</summary>
    public class RequestHost : MarshalByRefObject
    {
        [Serializable]
        public class Response
        {
            public int Status = 200;
            public string[] Headers;
            public byte[] Body;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Load(string farm, string page)
        {
            SPFarmFile.Load(farm);
            SPWebPartPageFile.Load(page);
        }

        public Response Process(string method, string path, string query, string[] headers, byte[] body, string remoteAddress)
        {
            WorkerRequest request = new WorkerRequest(method, path, query, headers, body, remoteAddress);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return new Response { Status = request.Status, Headers = request.ResponseHeaders.ToArray(), Body = request.Output.ToArray() };
        }
    }

    /// <summary>Hands ASP.NET the method, path, query, headers and body, and collects its answer.</summary>
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly string method, path, query, remoteAddress;
        private readonly string[] headers;
        private readonly byte[] body;
        internal readonly ManualResetEvent Done = new ManualResetEvent(false);
        internal readonly MemoryStream Output = new MemoryStream();
        internal readonly List<string> ResponseHeaders = new List<string>();
        internal int Status = 200;

        internal WorkerRequest(string method, string path, string query, string[] headers, byte[] body, string remoteAddress)
            : base(path.TrimStart('/'), query, TextWriter.Null)
        {
            this.method = method;
            this.path = path;
            this.query = query;
            this.headers = headers;
            this.body = body;
            this.remoteAddress = remoteAddress;
        }

        public override string GetHttpVerbName() { return method; }
        public override string GetUriPath() { return path; }
        public override string GetFilePath() { return path; }
        public override string GetPathInfo() { return ""; }
        public override string GetQueryString() { return query; }
        public override string GetRawUrl() { return string.IsNullOrEmpty(query) ? path : path + "?" + query; }
        public override string GetRemoteAddress() { return remoteAddress; }
        public override string GetLocalAddress() { return "127.0.0.1"; }

        public override string GetKnownRequestHeader(int index)
        {
            return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            for (int i = 0; i + 1 < headers.Length; i += 2)
                if (string.Equals(headers[i], name, StringComparison.OrdinalIgnoreCase)) return headers[i + 1];
            return null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> unknown = new List<string[]>();
            for (int i = 0; i + 1 < headers.Length; i += 2)
                if (GetKnownRequestHeaderIndex(headers[i]) < 0) unknown.Add(new[] { headers[i], headers[i + 1] });
            return unknown.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            ResponseHeaders.Add(name);
            ResponseHeaders.Add(value);
        }

        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                byte[] data = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(data, 0, data.Length);
                Output.Write(data, 0, read);
            }
        }

        public override void EndOfRequest() { Done.Set(); }
    }
}
