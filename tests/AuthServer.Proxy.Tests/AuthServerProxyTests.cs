using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Velneto.RISr2.Lib.util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuthServer.Proxy.Tests
{
    /// <summary>
    /// The jobs as a host joins them: the shared proxy and the handler, against the stand-in token
    /// server on a loopback port.
    /// </summary>
    public class AuthServerProxyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own port and URL.
        /// </summary>
        private readonly string _url = "http://127.0.0.1:" + FreePort() + "/";
        private HttpListener _server;

        public AuthServerProxyTests()
        {
            AuthServerProxy.Instance.Configure(_url);
        }

        public void Dispose()
        {
            AuthServerProxy.Instance.logout();
            if (_server != null)
            {
                _server.Close();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void StartServer(params string[] options)
        {
            _server = TokenServer.TokenServer.Start(
                new[] { _url, "alice=secret", @"CORP\bob=bobpw", "R2Config=r2config" }.Concat(options).ToArray());
        }

        private async Task<string> GetMe()
        {
            using (var client = new HttpClient(new CustomDelegatingHandlerTokenRefresher(new HttpClientHandler())))
            {
                return await client.GetStringAsync(_url + "api/me");
            }
        }

        public static IEnumerable<object[]> Accounts()
        {
            yield return new object[] { "alice", "secret", null, "alice" };
            yield return new object[] { "bob", "bobpw", "CORP", @"CORP\bob" };
            yield return new object[] { "r2config", PasswordGenerator.GeneratePassword("R2Config", "r2config"), "NONE", "r2config" };
        }

        [Theory]
        [MemberData(nameof(Accounts))]
        public async Task Login_holds_the_token_and_calls_the_api_as_the_user(string user, string password, string domain, string apiUser)
        {
            StartServer();
            LoginStatus status = await AuthServerProxy.Instance.doLogin(user, password, domain);

            Assert.True(status.LoginSuccessful);
            Assert.Equal(-1, status.ErrorCode);
            Assert.Equal("", status.ErrorDescription);
            AccessToken token = AuthServerProxy.Instance.Token;
            Assert.Equal(new JwtSecurityTokenHandler().ReadJwtToken(token._AccessToken).ValidTo, token.ExpirationTime);
            Assert.InRange(token.ExpirationTime, DateTime.UtcNow.AddSeconds(290), DateTime.UtcNow.AddSeconds(300));
            Assert.Equal(apiUser, await GetMe());
        }

        [Fact]
        public async Task Refused_login_keeps_the_server_error_code_and_description()
        {
            StartServer();
            LoginStatus status = await AuthServerProxy.Instance.doLogin("alice", "wrong", null);

            Assert.False(status.LoginSuccessful);
            Assert.Equal(1001, status.ErrorCode);
            Assert.Equal("1001 The user name or password is incorrect.", status.ErrorDescription);
            Assert.Null(AuthServerProxy.Instance.Token);
        }

        [Fact]
        public async Task Login_fails_with_internal_error_when_the_server_is_unreachable_or_answers_no_json()
        {
            // No server runs yet, so this login finds the port closed.
            LoginStatus unreachable = await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            StartServer();
            // Under api/ the stand-in answers the token request as the API: 401 with an empty body.
            AuthServerProxy.Instance.Configure(_url + "api/");
            LoginStatus noJson = await AuthServerProxy.Instance.doLogin("alice", "secret", null);

            // Both failures, no connection and a 401 with an empty body, must give the same
            // status, with code -1.
            foreach (LoginStatus status in new[] { unreachable, noJson })
            {
                Assert.False(status.LoginSuccessful);
                Assert.Equal(-1, status.ErrorCode);
                Assert.Equal("Login failed due to an internal server error.", status.ErrorDescription);
            }
        }

        [Fact]
        public async Task Login_retry_tries_again_until_the_server_answers()
        {
            // The server is not up yet. After one second the retrying login must still be pending,
            // and it must finish within ten seconds once the server starts.
            Task<LoginStatus> login = AuthServerProxy.Instance.doLoginRetry("bob", "bobpw", "CORP");
            await Task.Delay(1000);
            Assert.False(login.IsCompleted);

            StartServer();
            Assert.Same(login, await Task.WhenAny(login, Task.Delay(10000)));
            Assert.True((await login).LoginSuccessful);
            // The API names CORP\bob, so the token request carried the domain form of the name.
            Assert.Equal(@"CORP\bob", await GetMe());
        }

        [Fact]
        public async Task Refresh_replaces_the_token()
        {
            StartServer();
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            AccessToken old = AuthServerProxy.Instance.Token;

            Assert.True(await AuthServerProxy.Instance.RefreshAccessToken());
            Assert.NotEqual(old._AccessToken, AuthServerProxy.Instance.Token._AccessToken);
            Assert.NotEqual(old.RefreshToken, AuthServerProxy.Instance.Token.RefreshToken);
            Assert.Equal("alice", await GetMe());
        }

        [Fact]
        public async Task Refused_refresh_token_leads_to_a_full_login_with_the_R2Config_account()
        {
            StartServer();
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            AuthServerProxy.Instance.Token = new AccessToken(0, AuthServerProxy.Instance.Token._AccessToken, "Bearer", "unknown");

            Assert.True(await AuthServerProxy.Instance.RefreshAccessToken());
            // The API returns the name sent at login, so this shows the fallback login used the
            // R2Config account.
            Assert.Equal("R2Config", await GetMe());
        }

        [Fact]
        public async Task Refresh_returns_false_after_four_failures()
        {
            StartServer();
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            // With the listener closed, every refresh attempt fails, and the refresh must end with
            // false rather than throw.
            _server.Close();

            Assert.False(await AuthServerProxy.Instance.RefreshAccessToken());
        }

        [Fact]
        public async Task Logout_sends_requests_without_a_token()
        {
            StartServer();
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            AuthServerProxy.Instance.logout();

            Assert.Null(AuthServerProxy.Instance.Token);
            HttpException ex = await Assert.ThrowsAsync<HttpException>(() => GetMe());
            Assert.Equal(401, ex.GetHttpCode());
        }

        [Fact]
        public async Task Handler_renews_a_token_that_expires_within_30_seconds()
        {
            // Tokens here live 20 seconds, less than the 30-second margin, so the first request
            // must already renew the token.
            StartServer("--token-seconds", "20");
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            AccessToken old = AuthServerProxy.Instance.Token;

            Assert.Equal("alice", await GetMe());
            Assert.NotEqual(old._AccessToken, AuthServerProxy.Instance.Token._AccessToken);
        }

        [Fact]
        public async Task Handler_renews_after_401_and_sends_again()
        {
            StartServer();
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            // An access token that the server did not issue, with a refresh token that it did.
            string unknown = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: DateTime.UtcNow.AddHours(1)));
            AuthServerProxy.Instance.Token = new AccessToken(0, unknown, "Bearer", AuthServerProxy.Instance.Token.RefreshToken);

            Assert.Equal("alice", await GetMe());
            Assert.NotEqual(unknown, AuthServerProxy.Instance.Token._AccessToken);
        }

        /// <summary>
        /// The API as it answers a user who lacks the rights: 401 to every request.
        /// </summary>
        private class Always401 : HttpMessageHandler
        {
            /// <summary>
            /// Answers 401 whatever the request carries, so no renewed token can make the inner
            /// call succeed.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent("") });
            }
        }

        [Fact]
        public async Task Handler_after_401_throws_when_the_new_token_is_refused_too_and_stops_when_the_caller_cancels()
        {
            StartServer();
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            AccessToken old = AuthServerProxy.Instance.Token;

            using (var client = new HttpClient(new CustomDelegatingHandlerTokenRefresher(new Always401())) { Timeout = TimeSpan.FromSeconds(6) })
            {
                Task<string> refused = client.GetStringAsync(_url + "api/me");
                Assert.Same(refused, await Task.WhenAny(refused, Task.Delay(10000)));
                Assert.Equal(401, (await Assert.ThrowsAsync<HttpException>(() => refused)).GetHttpCode());
                // The shared token changed, so the handler did renew after the first 401 before it
                // gave up.
                Assert.NotEqual(old._AccessToken, AuthServerProxy.Instance.Token._AccessToken);

                // Every renewal now fails, so only the caller's timeout ends the request.
                _server.Close();
                Task<string> cancelled = client.GetStringAsync(_url + "api/me");
                Assert.Same(cancelled, await Task.WhenAny(cancelled, Task.Delay(10000)));
                // HttpClient reports its own timeout as a TaskCanceledException, which is an
                // OperationCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            }
        }

        [Fact]
        public async Task New_instance_logs_in_without_touching_the_shared_token()
        {
            StartServer();
            await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            AccessToken shared = AuthServerProxy.Instance.Token;

            // The separate proxy needs its own Configure call. Its login must leave the token of
            // the shared instance as it was.
            AuthServerProxy other = AuthServerProxy.NewInstance;
            other.Configure(_url);
            Assert.True((await other.doLoginRetry("alice", "secret", null)).LoginSuccessful);

            Assert.NotNull(other.Token);
            Assert.Same(shared, AuthServerProxy.Instance.Token);
        }
    }
}
