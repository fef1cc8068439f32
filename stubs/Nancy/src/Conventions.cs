// Stand-in for Nancy's static content conventions (not served by any registry): the folders that
// /<name>/... requests are served from. Written from the callers; not the maker's code.
namespace Nancy.Conventions
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Nancy.Responses;

    public class NancyConventions
    {
        /// <summary>Tried in order with the root path; the first response that is not null is served. "Content" by default.</summary>
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; } =
            new List<Func<NancyContext, string, Response>> { StaticContentConventionBuilder.AddDirectory("Content") };
    }

    public static class StaticContentConventionBuilder
    {
        /// <summary>Serves the files of contentPath (under the root path, or absolute) as /requestedPath/...</summary>
        public static Func<NancyContext, string, Response> AddDirectory(string requestedPath, string contentPath = null) => (context, rootPath) =>
        {
            var prefix = "/" + requestedPath + "/";
            if (!context.Request.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            var contentRoot = Path.GetFullPath(Path.Combine(rootPath, contentPath ?? requestedPath));
            var file = Path.GetFullPath(Path.Combine(contentRoot, context.Request.Path.Substring(prefix.Length)));
            return file.StartsWith(contentRoot) && File.Exists(file) ? new StreamResponse(() => File.OpenRead(file), MimeTypes.GetMimeType(file)) : null;
        };
    }
}
