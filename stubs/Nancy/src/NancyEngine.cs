// Stand-in for Nancy's request engine (not served by any registry): static content conventions,
// route matching, module hooks, views and status code handlers. Written from the callers; not the
// maker's code.
namespace Nancy
{
    using System;
    using System.Linq;
    using Nancy.Bootstrapper;
    using Nancy.Conventions;
    using Nancy.ErrorHandling;
    using Nancy.Responses;
    using Nancy.Responses.Negotiation;
    using Nancy.ViewEngines;

    /// <summary>
    /// Runs a request through the before-request hooks, then the static content conventions, then
    /// the best-scoring route. Unlike Nancy, an exception is only written to standard error and
    /// answered with 500, with no OnError hooks run. A route result other than a response, status
    /// code, view or string also gives 500 here, where Nancy would negotiate a response for the
    /// model.
    /// </summary>
    public class NancyEngine
    {
        readonly string rootPath;
        readonly IPipelines pipelines;
        readonly NancyConventions conventions;
        readonly IViewFactory viewFactory;
        readonly Type[] modules;
        readonly IStatusCodeHandler[] handlers;

        public NancyEngine(string rootPath, IPipelines pipelines, NancyConventions conventions, IViewFactory viewFactory, Type[] modules, IStatusCodeHandler[] handlers)
        {
            this.rootPath = rootPath;
            this.pipelines = pipelines;
            this.conventions = conventions;
            this.viewFactory = viewFactory;
            this.modules = modules;
            this.handlers = handlers;
        }

        public NancyContext HandleRequest(Request request)
        {
            var context = new NancyContext { Request = request };
            try
            {
                context.Response = pipelines.BeforeRequest.Select(hook => hook(context)).FirstOrDefault(r => r != null)
                    ?? conventions.StaticContentsConventions.Select(c => c(context, rootPath)).FirstOrDefault(r => r != null) ?? Route(context);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response = HttpStatusCode.InternalServerError;
            }
            pipelines.AfterRequest.ForEach(hook => hook(context));
            handlers.FirstOrDefault(h => h.HandlesStatusCode(context.Response.StatusCode, context))?.Handle(context.Response.StatusCode, context);
            return context;
        }

        Response Route(NancyContext context)
        {
            var path = context.Request.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Modules are made anew for each request, as their constructors read the request-time state.
            NancyModule module = null; Route route = null; DynamicDictionary parameters = null; int score = -1;
            foreach (var type in modules)
            {
                var candidate = (NancyModule)Activator.CreateInstance(type);
                foreach (var r in candidate.Routes)
                {
                    var p = new DynamicDictionary();
                    int s = r.Match(context.Request.Method, path, p);
                    if (s > score) { score = s; module = candidate; route = r; parameters = p; }
                }
            }
            if (route == null) return HttpStatusCode.NotFound;
            module.Context = context;
            var result = module.Before.Select(hook => hook(context)).FirstOrDefault(r => r != null) ?? route.Action(parameters);
            return result switch
            {
                Response response => response,
                HttpStatusCode code => code,
                Negotiator view => viewFactory.RenderView(view.ViewName, view.Model, new ViewLocationContext { Context = context, ModulePath = module.ModulePath }),
                string text => text,
                _ => HttpStatusCode.InternalServerError,
            };
        }
    }
}
