// Stand-in for Nancy.Hosting.Self (not served by any registry): serves a Nancy application on
// System.Net.HttpListener at the given base URIs (host as given, so http://localhost:80/ serves
// localhost and 127.0.0.1 only). Written from the callers; not the maker's code.
namespace Nancy.Hosting.Self
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using Nancy.Bootstrapper;

    /// <summary>
    /// Serves the engine over HttpListener and hands each accepted request to its own thread-pool
    /// task. Unlike Nancy's self host, whose default configuration rewrites localhost to a wildcard
    /// prefix, no host is rewritten here.
    /// </summary>
    public class NancyHost : IDisposable
    {
        readonly HttpListener listener = new();
        readonly NancyEngine engine;

        public NancyHost(INancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            engine = bootstrapper.GetEngine();
            foreach (var uri in baseUris)
            {
                // Only the scheme, host and port are kept, so a base path such as /app/ is dropped
                // and requests reach the routes with their full path; Nancy's host instead serves
                // under the base path and strips it.
                listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + "/");
                if (uri.IsLoopback && uri.Host != "127.0.0.1") listener.Prefixes.Add($"{uri.Scheme}://127.0.0.1:{uri.Port}/");
            }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Process(ctx));
                }
            });
        }

        public void Stop() => listener.Stop();

        public void Dispose() => listener.Close();

        void Process(HttpListenerContext ctx)
        {
            try
            {
                var context = engine.HandleRequest(ToRequest(ctx.Request));
                var response = context.Response;
                ctx.Response.StatusCode = (int)response.StatusCode;
                ctx.Response.ContentType = response.ContentType;
                foreach (var header in response.Headers) ctx.Response.AddHeader(header.Key, header.Value);
                response.Contents(ctx.Response.OutputStream);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                ctx.Response.StatusCode = 500;
            }
            finally
            {
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }

        static Request ToRequest(HttpListenerRequest r)
        {
            var request = new Request { Method = r.HttpMethod, Path = r.Url.AbsolutePath };
            var query = new DynamicDictionary();
            foreach (string key in r.QueryString.AllKeys.Where(k => k != null)) query[key] = r.QueryString[key];
            request.Query = query;
            foreach (Cookie cookie in r.Cookies) request.Cookies[cookie.Name] = cookie.Value;

            var form = new DynamicDictionary();
            var files = new List<HttpFile>();
            var body = new MemoryStream();
            r.InputStream.CopyTo(body);
            var type = r.ContentType ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded"))
            {
                var fields = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()));
                foreach (string key in fields.AllKeys.Where(k => k != null)) form[key] = fields[key];
            }
            else if (type.StartsWith("multipart/form-data"))
            {
                var boundary = type.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("boundary=")).Substring(9).Trim('"');
                ParseMultipart(body.ToArray(), boundary, form, files);
            }
            request.Form = form;
            request.Files = files;
            return request;
        }

        /// <summary>Splits a multipart body at its boundary; parts with a file name become files, the rest form fields.</summary>
        static void ParseMultipart(byte[] body, string boundary, DynamicDictionary form, List<HttpFile> files)
        {
            var latin1 = Encoding.Latin1;
            var text = latin1.GetString(body);
            foreach (var part in text.Split("--" + boundary).Skip(1))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0) continue;
                var headers = part.Substring(0, headerEnd);
                var content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                string Param(string name)
                {
                    int i = headers.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
                    if (i < 0) return null;
                    var rest = headers.Substring(i + name.Length + 1);
                    return rest.StartsWith("\"") ? rest.Substring(1, rest.IndexOf('"', 1) - 1) : rest.Split(';', '\r')[0].Trim();
                }
                var key = Param(" name") ?? Param(";name");
                var fileName = Param("filename");
                if (fileName == null) { form[key] = Encoding.UTF8.GetString(latin1.GetBytes(content)); continue; }
                var contentType = headers.Split("\r\n").FirstOrDefault(h => h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))?.Substring(13).Trim();
                files.Add(new HttpFile { Key = key, Name = Encoding.UTF8.GetString(latin1.GetBytes(fileName)), ContentType = contentType, Value = new MemoryStream(latin1.GetBytes(content)) });
            }
        }
    }
}
