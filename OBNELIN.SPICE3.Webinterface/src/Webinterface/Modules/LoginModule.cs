/*
 * Nancy routes for signing in and out: the root sends the browser to the secured area, and the
 * login form is checked against UserDatabase.
 */
namespace OBNELIN.SPICE3.Webinterface.Modules
{
    using Nancy;
    using Nancy.Authentication.Forms;

    public class LoginModule : NancyModule
    {
        public LoginModule()
        {
            Get("/", x => Response.AsRedirect("~/secure"));

            Get("/login", x => View["login", new { Errored = Request.Query.error.HasValue }]);

            Post("/login", x =>
            {
                var userGuid = UserDatabase.ValidateUser((string)Request.Form.Username, (string)Request.Form.Password);

                if (!userGuid.HasValue)
                {
                    // The error flag in the query makes the GET route pass Errored as true to the
                    // view.
                    return Response.AsRedirect("~/login?error=true");
                }

                return this.LoginAndRedirect(userGuid.Value, fallbackRedirectUrl: "/secure");
            });

            Get("/logout", x => this.LogoutAndRedirect("~/"));
        }
    }
}
