/*
 * Logs in through the shared proxy with the base URL, user, password and optional domain from the
 * command line, and prints the login result. On success it reads api/me through the
 * token-refreshing handler, and it logs the proxy out either way.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using AuthServer.Proxy;

namespace Example
{
    /// <summary>
    /// Usage: Example.exe BASE_URL USER PASSWORD [DOMAIN]
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Run(args).Wait();
        }

        private static async Task Run(string[] args)
        {
            AuthServerProxy.Instance.Configure(args[0]);
            LoginStatus status = await AuthServerProxy.Instance.doLogin(args[1], args[2], args.Length > 3 ? args[3] : null);
            Console.WriteLine("LoginSuccessful: " + status.LoginSuccessful + ", ErrorCode: " + status.ErrorCode + ", ErrorDescription: " + status.ErrorDescription);
            if (status.LoginSuccessful)
            {
                using (var client = new HttpClient(new CustomDelegatingHandlerTokenRefresher(new HttpClientHandler())))
                {
                    // The base URL is joined to api/me with nothing between, so it must end in a
                    // slash.
                    Console.WriteLine("GET api/me: " + await client.GetStringAsync(args[0] + "api/me"));
                }
            }
            AuthServerProxy.Instance.logout();
        }
    }
}
