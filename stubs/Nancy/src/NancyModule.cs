// Stand-in for Nancy (not served by any registry): modules, route registration and views as the
// web interface calls them. Written from the callers; not the maker's code.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using Nancy.Responses.Negotiation;

    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new();
        internal readonly List<Func<NancyContext, Response>> Before = new();

        protected NancyModule() : this("") { }

        protected NancyModule(string modulePath) { ModulePath = modulePath ?? ""; }

        public string ModulePath { get; }
        public NancyContext Context { get; set; }
        public Request Request => Context.Request;
        public ViewRenderer View => new ViewRenderer();

        public void Get(string path, Func<dynamic, object> action) => Routes.Add(new Route("GET", ModulePath + path, action));

        public void Post(string path, Func<dynamic, object> action) => Routes.Add(new Route("POST", ModulePath + path, action));

        /// <summary>Adds a hook run before every route of this module; a non-null response ends the request.</summary>
        public void AddBeforeHook(Func<NancyContext, Response> hook) => Before.Add(hook);

        public class ViewRenderer
        {
            public Negotiator this[string viewName] => new Negotiator(viewName, null);
            public Negotiator this[string viewName, object model] => new Negotiator(viewName, model);
        }
    }

    internal class Route
    {
        public readonly string Method;
        public readonly string[] Segments;
        public readonly Func<dynamic, object> Action;

        public Route(string method, string path, Func<dynamic, object> action)
        {
            Method = method;
            Segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            Action = action;
        }

        /// <summary>Returns the number of literal segments matched (higher is more specific), or -1.</summary>
        public int Match(string method, string[] path, DynamicDictionary parameters)
        {
            if (Method != method || path.Length != Segments.Length) return -1;
            int score = 0;
            for (int i = 0; i < path.Length; i++)
            {
                var s = Segments[i];
                if (s.StartsWith("{") && s.EndsWith("}")) parameters[s.Trim('{', '}')] = path[i];
                else if (string.Equals(s, path[i], StringComparison.OrdinalIgnoreCase)) score++;
                else return -1;
            }
            return score;
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    /// <summary>A view to render, as returned by View[...]; the engine renders it through the view factory.</summary>
    public class Negotiator
    {
        public Negotiator(string viewName, object model) { ViewName = viewName; Model = model; }

        public string ViewName { get; }
        public object Model { get; }
    }
}

namespace Nancy.Security
{
    using System.Collections.Generic;

    public interface IUserIdentity
    {
        string UserName { get; }
        IEnumerable<string> Claims { get; }
    }

    public static class ModuleSecurity
    {
        /// <summary>Answers 401 to every request of the module that carries no authenticated user.</summary>
        public static void RequiresAuthentication(this NancyModule module) =>
            module.AddBeforeHook(ctx => ctx.CurrentUser?.Identity?.IsAuthenticated == true ? null : HttpStatusCode.Unauthorized);
    }
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}
