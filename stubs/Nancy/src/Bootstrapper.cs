// Stand-in for Nancy's bootstrapper (not served by any registry): finds the application's modules
// and status code handlers in the bootstrapper's assembly and holds the request pipelines.
// Written from the callers; not the maker's code.
namespace Nancy.Bootstrapper
{
    using System;
    using System.Collections.Generic;

    public interface IPipelines
    {
        List<Func<NancyContext, Response>> BeforeRequest { get; }
        List<Action<NancyContext>> AfterRequest { get; }
    }

    public class Pipelines : IPipelines
    {
        public List<Func<NancyContext, Response>> BeforeRequest { get; } = new();
        public List<Action<NancyContext>> AfterRequest { get; } = new();
    }

    public interface INancyBootstrapper
    {
        NancyEngine GetEngine();
    }
}

namespace Nancy
{
    using System;
    using System.Linq;
    using Nancy.Bootstrapper;
    using Nancy.Conventions;
    using Nancy.ErrorHandling;
    using Nancy.ViewEngines;

    public class DefaultNancyBootstrapper : INancyBootstrapper
    {
        /// <summary>The folder holding Views/ and Content/; the program's folder by default.</summary>
        protected virtual string RootPath => AppContext.BaseDirectory;

        protected virtual void ApplicationStartup(IPipelines pipelines) { }

        protected virtual void ConfigureConventions(NancyConventions nancyConventions) { }

        public NancyEngine GetEngine()
        {
            var pipelines = new Pipelines();
            ApplicationStartup(pipelines);
            var conventions = new NancyConventions();
            ConfigureConventions(conventions);
            var factory = new SimpleViewFactory(RootPath);
            var types = GetType().Assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass).ToArray();
            var modules = types.Where(t => typeof(NancyModule).IsAssignableFrom(t)).ToArray();
            var handlers = types.Where(t => typeof(IStatusCodeHandler).IsAssignableFrom(t))
                .Select(t => (IStatusCodeHandler)(t.GetConstructor(new[] { typeof(IViewFactory) }) is { } c
                    ? c.Invoke(new object[] { factory }) : Activator.CreateInstance(t)))
                .ToArray();
            return new NancyEngine(RootPath, pipelines, conventions, factory, modules, handlers);
        }
    }
}
