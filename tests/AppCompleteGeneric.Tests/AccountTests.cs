/*
 * Exercises the account pages of a server hosted in-process by ServerFixture: registration, login,
 * log-off, the role gate on the home page, the dashboard text and the health probe. xUnit builds a
 * new instance for each Fact, so every test gets its own fixture. The constructor creates that
 * fixture's admin database and Dispose tears it down, so settings changed through
 * ChangeGlobalSettings stay within one test. Get and Post return the page body and hand out the
 * response, and the tests read redirects from its Location header rather than from the page they
 * lead to.
 */
using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class AccountTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();

        /// <summary>
        /// Every request below depends on the admin database, so it is created before the first
        /// one.
        /// </summary>
        public AccountTests() { _server.CreateAdminDatabase(); }
        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Posts the form url-encoded and returns the raw response, so callers can tell a
        /// redisplayed form (status 200) from a successful registration (a redirect to "/").
        /// </summary>
        private HttpResponseMessage Register(HttpClient client, string user, string pwd, string confirm)
        {
            _server.Post(client, "/Account/Register", $"Email={user}&Password={pwd}&ConfirmPassword={confirm}", out var response);
            return response;
        }

        [Fact]
        public void RegisterCreatesAnAccountAndSignsItIn()
        {
            var client = _server.NewClient();
            // A too-short password and a mismatched confirmation both bring the form back with
            // 200, not a redirect or an error status.
            Assert.Equal(HttpStatusCode.OK, Register(client, "bob", "abc", "abc").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Register(client, "bob", "abcdef1", "abcdef2").StatusCode);
            // Only matching passwords of sufficient length redirect to the root, and the same
            // client is then signed in and reaches the home page.
            Assert.Equal("/", Register(client, "bob", "abcdef1", "abcdef1").Headers.Location.OriginalString);
            _server.Get(client, "/Home/Index", out var home);
            Assert.Equal(HttpStatusCode.OK, home.StatusCode);

            // With registration turned off, a fresh client gets the form back with status 200 and
            // a message, not an error status.
            _server.ChangeGlobalSettings(gs => gs.TurnOffRegistration = true);
            var html = _server.Post(_server.NewClient(), "/Account/Register", "Email=eve&Password=abcdef1&ConfirmPassword=abcdef1", out var refused);
            Assert.Contains("This Server does not allow registration", html);
            Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        }

        [Fact]
        public void LoginAndLogOffWithTheRoleGate()
        {
            // The account is registered on a separate client, so the client below starts out
            // signed out.
            Register(_server.NewClient(), "carl", "secret12", "secret12");
            var client = _server.NewClient();
            // A wrong password redisplays the login form with 200; the right one redirects to "/".
            _server.Post(client, "/Account/Login", "Email=carl&Password=wrong", out var wrong);
            Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
            _server.Post(client, "/Account/Login", "Email=carl&Password=secret12", out var ok);
            Assert.Equal("/", ok.Headers.Location.OriginalString);
            _server.Get(client, "/Home/Index", out var home);
            Assert.Equal(HttpStatusCode.OK, home.StatusCode);

            // Once identification is required, a signed-in user who holds no role is sent to
            // LoginMissingRole instead of the page.
            _server.ChangeGlobalSettings(gs => gs.AdminRequireIdentification = true);
            _server.Get(client, "/Home/Index", out var gated);
            Assert.Equal("/Account/LoginMissingRole", gated.Headers.Location.OriginalString);

            // The role is granted directly in the admin eco space. A role user with the same user
            // name gets a ServiceUser role, and the change is saved and the borrowed space
            // returned before the next request.
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            new ASP_RoleUser(es) { UserName = "carl" }.Roles.Add(new ASP_Role(es) { Name = "ServiceUser" });
            es.UpdateDatabase();
            AppCompleteAdminEcoSpace.BorrowedReturn(es);
            _server.Get(client, "/Home/Index", out var passed);
            Assert.Equal(HttpStatusCode.OK, passed.StatusCode);
            // A name that would match carl's as a LIKE pattern gets none of carl's roles.
            var other = _server.NewClient();
            // The form body is url-encoded, so the registered name is "c%".
            Register(other, "c%25", "secret12", "secret12");
            _server.Get(other, "/Home/Index", out var patterned);
            Assert.Equal("/Account/LoginMissingRole", patterned.Headers.Location.OriginalString);

            // After log-off the gate redirects to the login page rather than the missing-role
            // page.
            _server.Get(client, "/Account/LogOff", out _);
            _server.Get(client, "/Home/Index", out var signedOut);
            Assert.Equal("/Account/Login", signedOut.Headers.Location.OriginalString);
        }

        [Fact]
        public void DashboardShowsServerUrlAndSettings()
        {
            // The server name from the settings is shown followed by the OS platform and the
            // database kind.
            _server.ChangeGlobalSettings(gs => gs.NameOfServer = "dash-node");
            var client = _server.NewClient();
            Register(client, "dina", "secret12", "secret12");
            var html = _server.Get(client, "/Home/Index", out _);
            Assert.Contains("Server url: http://localhost/", html);
            Assert.Contains("dash-node " + Environment.OSVersion.Platform + " SqlCompact", html);
            Assert.Contains("Portal Id:", html);
            Assert.Contains(" Version ", html);
        }

        [Fact]
        public void HealthProbeAnswersWithoutLogin()
        {
            var client = _server.NewClient();
            // A fresh client with no login gets a placeholder text while no server name is
            // configured.
            Assert.Equal("<Missing NameOfServer value>", _server.Get(client, "/Home/ReturnNodeNameIfOk", out _));
            // While HideServerFromLoadBalancerUntil lies in the future, the probe answers with
            // status 500 and appends a notice to the name.
            _server.ChangeGlobalSettings(gs => { gs.NameOfServer = "probe-node"; gs.HideServerFromLoadBalancerUntil = DateTime.Now.AddHours(1); });
            Assert.Equal("probe-node THIS NODE HAS REQUESTED TO BE LEFT ALONE", _server.Get(client, "/Home/ReturnNodeNameIfOk", out var hidden));
            Assert.Equal(HttpStatusCode.InternalServerError, hidden.StatusCode);
            // A time in the past brings back the plain name and status 200.
            _server.ChangeGlobalSettings(gs => gs.HideServerFromLoadBalancerUntil = DateTime.Now.AddHours(-1));
            Assert.Equal("probe-node", _server.Get(client, "/Home/ReturnNodeNameIfOk", out var shown));
            Assert.Equal(HttpStatusCode.OK, shown.StatusCode);
        }
    }
}
