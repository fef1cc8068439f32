using Nancy.ViewEngines;

namespace Nancy.ViewEngines
{
    public class DefaultViewRenderer : IViewRenderer
    {
        readonly IViewFactory factory;

        // We use the view factory instead of the view renderer as the view renderer
        // is merely a conveinience wrapper around the view factory anyway.
        public DefaultViewRenderer(IViewFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Renders through the factory with a location context carrying only the request context;
        /// the model may be null.
        /// </summary>
        public Nancy.Response RenderView(NancyContext context, string viewName, object model = null)
        {
            var locationContext = new ViewLocationContext
            {
                Context = context
            };
            return this.factory.RenderView(viewName, model, locationContext);
        }
    }
}
