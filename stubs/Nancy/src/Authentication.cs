// Stand-in for Nancy.Authentication.Forms (not served by any registry): a cookie holding the
// identifier the user mapper hands out. Written from the callers; not the maker's code.
namespace Nancy.Authentication.Forms
{
    using System;
    using System.Linq;
    using System.Security.Claims;
    using Nancy.Bootstrapper;
    using Nancy.Security;

    public interface IUserMapper
    {
        IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    public class FormsAuthenticationConfiguration
    {
        public string RedirectUrl { get; set; } = "~/login";
        public IUserMapper UserMapper { get; set; }
    }

    public static class FormsAuthentication
    {
        internal const string CookieName = "_ncfa";

        /// <summary>Maps the cookie to the current user before each request; turns a 401 into a redirect to the login page.</summary>
        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest.Add(ctx =>
            {
                if (ctx.Request.Cookies.TryGetValue(CookieName, out var cookie) && Guid.TryParse(cookie, out var id)
                    && configuration.UserMapper.GetUserFromIdentifier(id, ctx) is IUserIdentity user)
                {
                    var claims = new[] { new Claim(ClaimTypes.Name, user.UserName) }
                        .Concat((user.Claims ?? Enumerable.Empty<string>()).Select(c => new Claim(ClaimTypes.Role, c)));
                    ctx.CurrentUser = new ClaimsPrincipal(new ClaimsIdentity(claims, "Forms"));
                }
                return null;
            });
            pipelines.AfterRequest.Add(ctx =>
            {
                if (ctx.Response.StatusCode == HttpStatusCode.Unauthorized)
                    ctx.Response = Response.AsRedirect(configuration.RedirectUrl + "?returnUrl=" + Uri.EscapeDataString(ctx.Request.Path));
            });
        }
    }

    public static class ModuleExtensions
    {
        public static Response LoginAndRedirect(this NancyModule module, Guid userIdentifier, DateTime? cookieExpiry = null, string fallbackRedirectUrl = "/")
        {
            string returnUrl = module.Request.Query.returnUrl;
            var response = Response.AsRedirect(string.IsNullOrEmpty(returnUrl) || !returnUrl.StartsWith("/") ? fallbackRedirectUrl : returnUrl);
            // The cookie value here is the bare identifier in plain text, and the before-request
            // hook parses it back with Guid.TryParse. Nancy's Forms authentication encrypts the
            // identifier and adds an HMAC using its cryptography configuration.
            response.Headers["Set-Cookie"] = $"{FormsAuthentication.CookieName}={userIdentifier}; path=/; HttpOnly"
                + (cookieExpiry.HasValue ? "; expires=" + cookieExpiry.Value.ToUniversalTime().ToString("R") : "");
            return response;
        }

        public static Response LogoutAndRedirect(this NancyModule module, string redirectUrl)
        {
            var response = Response.AsRedirect(redirectUrl);
            response.Headers["Set-Cookie"] = $"{FormsAuthentication.CookieName}=; path=/; expires=Thu, 01 Jan 1970 00:00:00 GMT";
            return response;
        }
    }
}
