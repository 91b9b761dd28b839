using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using TelmeTor.Services;
using TelmeTor.StandIns;
using Xunit;

namespace TelmeTor.Tests
{
    /// <summary>AccountService against the account-server stand-in, started here on a free port.</summary>
    public class AccountTests
    {
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        internal static StandInServer StartServer()
        {
            var server = new StandInServer(FreePort(), "agent@example.org");
            AccountService.Server = server.Url + "/";
            return server;
        }

        /// <summary>Signs in the way a user does: the sign-in link, the server's redirect, the telmetor://auth link.</summary>
        internal static async Task SignInThroughBrowser()
        {
            AccountService.StartSignIn("google", false);
            var req = (HttpWebRequest)WebRequest.Create(AccountService.PendingUrl);
            req.AllowAutoRedirect = false;
            string location;
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Found, resp.StatusCode);
                location = resp.Headers[HttpResponseHeader.Location];
            }
            string[] args = UrlProtocol.ToCommandArgs(location);
            Assert.Equal("--auth-state", args[0]);
            Assert.Equal("--auth-code", args[2]);
            await AccountService.CompleteSignInAsync(args[3], args[1], null);
        }

        /// <summary>Forgets what AccountService holds in memory, as a restart of the program does.</summary>
        private static void Reload()
        {
            typeof(AccountService).GetField("_stored", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public async Task SignInCompletesFromItsOwnStateAndSurvivesAReload()
        {
            using (StartServer())
            {
                AccountService.SignOut();
                await SignInThroughBrowser();
                Assert.True(AccountService.IsSignedIn);
                Assert.False(AccountService.Busy);
                Assert.False(AccountService.IsWaiting);
                Assert.Null(AccountService.LastError);
                Reload();
                Assert.Equal("agent@example.org", AccountService.Current.Email);
                AccountService.SignOut();
                Reload();
                Assert.False(AccountService.IsSignedIn);
            }
        }

        [Fact]
        public async Task AnErrorReplyOrAStrangeStateLeavesItSignedOut()
        {
            using (StartServer())
            {
                AccountService.SignOut();
                AccountService.StartSignIn("email", true);
                Assert.Contains("signup=1", AccountService.PendingUrl);
                string state = AccountService.PendingUrl.Split('&').First(p => p.StartsWith("state=")).Substring(6);
                await AccountService.CompleteSignInAsync(null, state, "access_denied");
                Assert.False(AccountService.IsSignedIn);
                Assert.Contains("access_denied", AccountService.LastError);

                AccountService.StartSignIn("email", false);
                await AccountService.CompleteSignInAsync("made-up-code", "not-our-state", null);
                Assert.False(AccountService.IsSignedIn);
                Assert.NotNull(AccountService.LastError);

                // The state is right but the server never issued this code.
                state = AccountService.PendingUrl.Split('&').First(p => p.StartsWith("state=")).Substring(6);
                await AccountService.CompleteSignInAsync("made-up-code", state, null);
                Assert.False(AccountService.IsSignedIn);
                Assert.Contains("invalid", AccountService.LastError);
            }
        }

        [Fact]
        public async Task AnAccountTheServerForgotIsSignedOutByTheServer()
        {
            using (StartServer())
            {
                AccountService.SignOut();
                await SignInThroughBrowser();
                await AccountService.RefreshAsync(true);
                Assert.True(AccountService.IsSignedIn);
            }
            using (StartServer())   // a new server knows no token
            {
                await AccountService.RefreshAsync(true);
                Assert.False(AccountService.IsSignedIn);
                Assert.True(AccountService.SignedOutByServer);
            }
        }

        [Fact]
        public async Task SignedInWithoutAValidLicenceIsFree()
        {
            using (StartServer())
            {
                AccountService.SignOut();
                Assert.Equal(LicenseManager.Kind.None, LicenseManager.Current);
                await SignInThroughBrowser();
                Assert.Equal(LicenseManager.Kind.Free, LicenseManager.Current);
                Assert.True(LicenseManager.IsFree);
                Assert.True(LicenseManager.NeedsOnlineCheck(AccountService.Current));

                AccountService.Current.LicenseType = "Team";
                AccountService.Current.LicensePayload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                    "{\"product\":\"telmetor\",\"type\":\"team\",\"device_id\":\"" + AccountService.DeviceId + "\"}"));
                AccountService.Current.LicenseSig = Convert.ToBase64String(new byte[64]);
                Assert.Equal(LicenseManager.Kind.Free, LicenseManager.Current);
                Assert.False(LicenseManager.HasFeature("team"));
                AccountService.SignOut();
            }
        }

        [Fact]
        public void TrustedTimeNeverGoesBack()
        {
            DateTime now = DateTime.UtcNow;
            Assert.Equal(now, AccountService.NoteLicenseTime("x", now.AddDays(-1), now));
            // The clock turned back: the time noted before stands.
            Assert.Equal(now, AccountService.NoteLicenseTime("x", now.AddDays(-10), now.AddDays(-5)));
            // A signed issue time ahead of the clock moves it on.
            Assert.Equal(now.AddMinutes(1), AccountService.NoteLicenseTime("x", now.AddMinutes(1), now));
        }
    }
}
