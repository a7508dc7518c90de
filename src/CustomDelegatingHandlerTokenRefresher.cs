using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Velneto.RISr2.Lib.LogWriter;
using Velneto.RISr2.Lib.util;

namespace AuthServer.Proxy
{
    /// <summary>
    /// Attaches the shared token to each request, renews it when near expiry and retries after a
    /// 401.
    /// </summary>
    public class CustomDelegatingHandlerTokenRefresher : DelegatingHandler
    {
        private const string RESENT = "AuthServer.Proxy.Resent";

        public CustomDelegatingHandlerTokenRefresher(HttpMessageHandler handler)
        {
            InnerHandler = handler;
        }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                if (AuthServerProxy.Instance.Token != null)
                {
                    // Renews 30 seconds early so a token does not expire in flight, e.g. one valid
                    // until 12:00:00 is renewed from 11:59:30 UTC.
                    if (AuthServerProxy.Instance.Token.ExpirationTime.AddSeconds(-30) <= DateTime.UtcNow)
                    {
                        LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                            .Debug("refreshing the access token");

                        // Runs on the thread pool and is awaited so the refresh cannot deadlock on a
                        // captured context.
                        await Task.Run(async () => await AuthServerProxy.Instance.RefreshAccessToken());
                    }
                    // The token is re-read after refreshing so the new value is used.
                    request.Headers.Authorization = new AuthenticationHeaderValue(AuthServerProxy.Instance.Token.TokenType, AuthServerProxy.Instance.Token._AccessToken);
                }

                var response = await base.SendAsync(request, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    response.Dispose();
                    LogManager.GetCachedLogger(LogCategoriesEnum.Communication.DisplayName())
                        .Error("SendAsync failed: . StatusCode: " + response.StatusCode + ", responseBody: " + responseBody);
                    // 401 Unauthorized.  Commonly ExpireTime was not current at the time of the call to SendAsync (i.e. a race condition).
                    // Wait for login to happen and then retry the call.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && AuthServerProxy.Instance.Token != null && !request.Properties.ContainsKey(RESENT))
                    {
                        var isTokenRefreshed = false;
                        // Retries every 2 seconds until RefreshAccessToken reports success or the
                        // caller cancels.
                        while (!isTokenRefreshed)
                        {
                            await Task.Delay(2000, cancellationToken);
                            isTokenRefreshed = await AuthServerProxy.Instance.RefreshAccessToken(); // Reset our token from the latest user login.
                        }

                        // Resend the request once since the login resulted in a new token; a second 401 is thrown.
                        request.Properties[RESENT] = true;
                        return await SendAsync(request, cancellationToken);
                    }
                    throw new HttpException((int)response.StatusCode, responseBody);
                }

                return response;
            }
            catch (Exception ex)
            {
                LogManager.GetCachedLogger(LogCategoriesEnum.Communication.DisplayName())
                    .Error("SendAsync failed: " + ex.ToString());
                throw;
            }
        }
    }
}
