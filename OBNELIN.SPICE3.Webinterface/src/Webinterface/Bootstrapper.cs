using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;
using Nancy.Conventions;

namespace OBNELIN.SPICE3.Webinterface
{
    /// <summary>
    /// Enables forms authentication: the login page is where requests without a user are sent,
    /// and the user database maps the login cookie to the user. /Content/ is served from the card's program
    /// folder, where an update writes its progress (update.txt).
    /// </summary>
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        protected override void ApplicationStartup(IPipelines pipelines)
        {
            FormsAuthentication.Enable(pipelines, new FormsAuthenticationConfiguration
            {
                RedirectUrl = "~/login",
                UserMapper = new UserDatabase(),
            });
        }

        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            nancyConventions.StaticContentsConventions.Clear();
            nancyConventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddDirectory("Content", Driver.Utils.HardwarePath("/opt/OBNELIN/SPICE3/lib/Content")));
        }
    }
}
