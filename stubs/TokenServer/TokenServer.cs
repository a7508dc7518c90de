// Stand-in for the OAuth token server and the API that its tokens protect, for tries and tests on
// this machine; not the real server.
// Usage: TokenServer.exe URL [--token-seconds N] [--refresh-seconds N] ACCOUNT...
// URL is a loopback prefix such as http://127.0.0.1:5000/, each ACCOUNT is name=value.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;
using Velneto.RISr2.Lib.util;

namespace AuthServer.Proxy.TokenServer
{
    public class TokenServer
    {
        private class Grant
        {
            public string User;
            public DateTime Expires;
        }

        // Account names match in any case.
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Grant> _accessTokens = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> _refreshTokens = new Dictionary<string, Grant>();
        private readonly HttpListener _listener = new HttpListener();
        private int _tokenSeconds = 300;
        private int _refreshSeconds = 3600;
        private string _tokenPath;

        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("Token server listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts serving on a background thread; stopping the returned listener ends it.
        /// </summary>
        public static HttpListener Start(string[] args)
        {
            var server = new TokenServer();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--token-seconds")
                {
                    server._tokenSeconds = Int32.Parse(args[++i]);
                }
                else if (args[i] == "--refresh-seconds")
                {
                    server._refreshSeconds = Int32.Parse(args[++i]);
                }
                else
                {
                    // A directory account (DOMAIN\user) keeps its value; a plain one keeps the
                    // password generated from it.
                    string name = args[i].Substring(0, args[i].IndexOf('='));
                    string value = args[i].Substring(name.Length + 1);
                    server._passwords[name] = name.Contains(@"\") ? value : PasswordGenerator.GeneratePassword(name, value);
                }
            }
            server._tokenPath = new Uri(args[0]).AbsolutePath + "OAuth/Token";
            server._listener.Prefixes.Add(args[0]);
            server._listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server._listener;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    int status;
                    string body = context.Request.Url.AbsolutePath == _tokenPath
                        ? Token(context.Request, out status)
                        : Api(context.Request, out status);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    response.StatusCode = status;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private string Token(HttpListenerRequest request, out int status)
        {
            string form = new StreamReader(request.InputStream).ReadToEnd();
            var fields = HttpUtility.ParseQueryString(form);
            string user;
            status = 400;
            if (fields["grant_type"] == "password")
            {
                user = fields["username"] ?? "";
                string password;
                if (!_passwords.TryGetValue(user, out password) || password != fields["password"])
                {
                    return new JObject { { "error", 1001 }, { "error_description", "The user name or password is incorrect." } }.ToString();
                }
            }
            else
            {
                Grant grant;
                string refreshToken = fields["refresh_token"] ?? "";
                if (!_refreshTokens.TryGetValue(refreshToken, out grant) || grant.Expires <= DateTime.UtcNow)
                {
                    return new JObject { { "error", "invalid_grant" } }.ToString();
                }
                _refreshTokens.Remove(refreshToken);
                user = grant.User;
            }

            DateTime expires = DateTime.UtcNow.AddSeconds(_tokenSeconds);
            string accessToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                claims: new[] { new Claim("sub", user), new Claim("jti", Guid.NewGuid().ToString()) },
                expires: expires));
            string newRefreshToken = Guid.NewGuid().ToString("N");
            _accessTokens[accessToken] = new Grant { User = user, Expires = expires };
            _refreshTokens[newRefreshToken] = new Grant { User = user, Expires = DateTime.UtcNow.AddSeconds(_refreshSeconds) };
            status = 200;
            return new JObject
            {
                { "access_token", accessToken },
                { "token_type", "Bearer" },
                { "expires_in", _tokenSeconds },
                { "refresh_token", newRefreshToken }
            }.ToString();
        }

        private string Api(HttpListenerRequest request, out int status)
        {
            Grant grant;
            string authorization = request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Bearer ")
                && _accessTokens.TryGetValue(authorization.Substring("Bearer ".Length), out grant)
                && grant.Expires > DateTime.UtcNow)
            {
                status = 200;
                return grant.User;
            }
            status = 401;
            return "";
        }
    }
}
