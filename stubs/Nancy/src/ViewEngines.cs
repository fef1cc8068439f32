// Stand-in for Nancy's view engines (not served by any registry): the interfaces the web interface
// implements and a small view factory that renders Views/<name>.html with @Model.X,
// @If.X ... @EndIf and @IfNot.X ... @EndIf. Written from the callers; not the maker's code.
namespace Nancy.ViewEngines
{
    using System;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    public class ViewLocationContext
    {
        public NancyContext Context { get; set; }
        public string ModulePath { get; set; }
    }

    public interface IViewFactory
    {
        Response RenderView(string viewName, dynamic model, ViewLocationContext viewLocationContext);
    }

    public interface IViewRenderer
    {
        Response RenderView(NancyContext context, string viewName, object model = null);
    }

    public class SimpleViewFactory : IViewFactory
    {
        static readonly Regex ifBlock = new(@"@If(Not)?\.(?:Model\.)?(\w+);?(.*?)@EndIf;?", RegexOptions.Singleline);
        static readonly Regex modelValue = new(@"@Model\.(\w+);?");
        readonly string rootPath;

        public SimpleViewFactory(string rootPath) { this.rootPath = rootPath; }

        public Response RenderView(string viewName, dynamic model, ViewLocationContext viewLocationContext)
        {
            string file = Path.Combine(rootPath, "Views", viewName + ".html");
            string text = File.ReadAllText(file);
            text = ifBlock.Replace(text, m => (Value(model, m.Groups[2].Value) is true) != (m.Groups[1].Success) ? m.Groups[3].Value : "");
            text = modelValue.Replace(text, m => Convert.ToString(Value(model, m.Groups[1].Value)));
            return (Response)text;
        }

        static object Value(object model, string name) => model?.GetType().GetProperty(name)?.GetValue(model);
    }
}
