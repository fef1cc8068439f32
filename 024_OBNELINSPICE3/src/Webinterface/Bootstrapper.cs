using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;

namespace OBNELIN.SPICE3.Webinterface
{
    /// <summary>
    /// Enables forms authentication: the login page is where requests without a user are sent,
    /// and the user database maps the login cookie to the user.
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
    }
}
