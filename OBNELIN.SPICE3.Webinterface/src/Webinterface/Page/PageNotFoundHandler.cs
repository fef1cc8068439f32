/*
 * Nancy status-code handler that answers every 404 with the rendered PageNotFound view.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.ViewEngines;

namespace OBNELIN.SPICE3.Webinterface.Page
{

    public class PageNotFoundHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        public PageNotFoundHandler(IViewFactory factory) : base(factory)
        {
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return (int)statusCode == 404;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var response = RenderView(context, "PageNotFound");
            // Set explicitly so the rendered view goes out with status 404 rather than the
            // response's own status, before it replaces context.Response.
            response.StatusCode = (HttpStatusCode)404;
            context.Response = response;
        }
    }
}
