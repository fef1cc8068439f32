// Stand-in for Nancy (not served by any registry): request, response and status types that the
// web interface calls. Written from the callers; not the maker's code.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Claims;
    using System.Text;

    /// <summary>
    /// Only six status codes are named here, while Nancy's enum names the full HTTP set. Other
    /// numbers can still be cast, but they have no name.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        SeeOther = 303,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        InternalServerError = 500,
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public Action<Stream> Contents { get; set; } = s => { };

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(string html) =>
            new Response { Contents = s => { var b = Encoding.UTF8.GetBytes(html); s.Write(b, 0, b.Length); } };

        public static Response AsRedirect(string location) =>
            new Response { StatusCode = HttpStatusCode.SeeOther, Headers = { ["Location"] = location.TrimStart('~') } };
    }

    public static class ResponseExtensions
    {
        public static Response AsAttachment(this Response response, string fileName)
        {
            response.Headers["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
            return response;
        }
    }

    public static class MimeTypes
    {
        /// <summary>
        /// The table covers six extensions, and any other extension gets application/octet-stream.
        /// Nancy's MimeTypes maps a much larger list of extensions and falls back to the same
        /// default.
        /// </summary>
        static readonly Dictionary<string, string> types = new(StringComparer.OrdinalIgnoreCase)
        {
            [".zip"] = "application/zip", [".txt"] = "text/plain", [".html"] = "text/html",
            [".css"] = "text/css", [".js"] = "application/javascript", [".png"] = "image/png",
        };

        public static string GetMimeType(string fileName) =>
            types.TryGetValue(Path.GetExtension(fileName), out var type) ? type : "application/octet-stream";
    }

    public class HttpFile
    {
        public string ContentType { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public Stream Value { get; set; }
    }

    public class Request
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public dynamic Query { get; set; } = new DynamicDictionary();
        public dynamic Form { get; set; } = new DynamicDictionary();
        public IEnumerable<HttpFile> Files { get; set; } = new List<HttpFile>();
        public IDictionary<string, string> Cookies { get; set; } = new Dictionary<string, string>();
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
        public ClaimsPrincipal CurrentUser { get; set; }
        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
    }
}

namespace Nancy.Responses
{
    using System;
    using System.IO;

    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = s => { using var from = source(); from.CopyTo(s); };
        }
    }
}
