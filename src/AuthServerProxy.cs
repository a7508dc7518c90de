/*
 * Gets OAuth tokens from a token endpoint and keeps the current AccessToken in one shared field. A
 * login (doLogin, or doLoginRetry, which repeats it) posts a password grant and stores the reply.
 * RefreshAccessToken later posts a refresh grant using that stored refresh token and replaces it.
 * CustomDelegatingHandlerTokenRefresher reads Token from Instance and asks Instance to refresh, so
 * logins meant to feed that handler must go through Instance, not NewInstance. Configure must set
 * BaseURL before any request, because each request builds its own HttpClient from it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Velneto.RISr2.Lib.LogWriter;
using Velneto.RISr2.Lib.util;
using Newtonsoft.Json.Linq;
using System.Web;

namespace AuthServer.Proxy
{
    public class AuthServerProxy
    {
        /// <summary>
        /// Lazily created on first use of Instance, under a lock so that only one is built.
        /// </summary>
        private static AuthServerProxy _instance = null;
        /// <summary>
        /// Guards the check-and-create in Instance; every read of Instance takes this lock, not
        /// just the first.
        /// </summary>
        private static readonly object _instanceLock = new object();
        private const string CLIENT_ID = "<client-id>";
        private const string CLIENT_SECRET = "<client-secret>";
        /// <summary>
        /// Resolved against BaseURL by HttpClient; if BaseURL ends in a path segment without a
        /// trailing slash, that segment is replaced rather than extended.
        /// </summary>
        private const string AUTH_TOKEN_URI = "OAuth/Token";

        /// <summary>
        /// Login and refresh replace this token, logout clears it, and the refresh grant reads its
        /// RefreshToken.
        /// </summary>
        private AccessToken _accessToken;

        /// <summary>
        /// A null value here makes new Uri throw when a request is built, so Configure must run
        /// first.
        /// </summary>
        public string BaseURL { get; private set; }

        private AuthServerProxy()
        {
        }

        public AccessToken Token
        {
            get
            {
                return _accessToken;
            }
            set
            {
                _accessToken = value;
            }
        }
        public void Configure(string baseUrl)
        {
            BaseURL = baseUrl;
        }

        public static AuthServerProxy Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new AuthServerProxy();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Builds a fresh proxy on each access, with no BaseURL and its own null token that the
        /// delegating handler never reads.
        /// </summary>
        public static AuthServerProxy NewInstance
        {
            get
            {
                return new AuthServerProxy();
            }
        }

        /// <summary>
        /// Password grant that posts the credentials and the client id and secret as a form, then
        /// turns the JSON reply into an AccessToken. A failure body that is JSON with a numeric
        /// error and an error_description becomes an HttpException with that number. Any other
        /// failure body, including a non-numeric error or a missing key, ends as a plain Exception
        /// whose message is the raw body.
        /// </summary>
        private async Task<AccessToken> GetToken(string userName, string password)
        {
            using (var client = new HttpClient())
            {
                IEnumerable<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("username", userName),
                    new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("grant_type", "password"),
                    new KeyValuePair<string, string>("client_id", CLIENT_ID),
                    new KeyValuePair<string, string>("client_secret", CLIENT_SECRET)
                };

                HttpContent content = new FormUrlEncodedContent(postData);
                content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                client.BaseAddress = new Uri(this.BaseURL);
                client.DefaultRequestHeaders.Accept.Add(
                     
                  new MediaTypeWithQualityHeaderValue("application/json"));

                var Response = await client.PostAsync(AUTH_TOKEN_URI, content);
                if (!Response.IsSuccessStatusCode)
                {
                    string jsonResponseBody = Response.Content.ReadAsStringAsync().Result;
                    //Log the bad response for troubleshooting
                    LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                        .Error("GetToken failed: " + jsonResponseBody);

                    AuthBadResponse BadResponse;
                    try
                    {
                        JObject responseError = JObject.Parse(jsonResponseBody);
                        BadResponse = new AuthBadResponse(
                            Int32.Parse(responseError["error"].ToString()),
                                                responseError["error_description"].ToString()
                                            );
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                            .Error("Unable to parse jsonObject. " + ex.ToString());

                        throw new Exception(jsonResponseBody);
                    }
                    throw new HttpException(BadResponse.Error, BadResponse.ErrorDescription);
                }

                LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName()).Error("GetToken succeeded.");

                string jsonAsString = await Response.Content.ReadAsStringAsync();
                JObject token = JObject.Parse(jsonAsString);
                
                // Every key must be present, since ToString on a missing one throws, and
                // expires_in must parse as a long.
                return new AccessToken(
                    Int64.Parse(token["expires_in"].ToString()),
                    token["access_token"].ToString(),
                    token["token_type"].ToString(),
                    token["refresh_token"].ToString()
                    );
            }
        }

        /// <summary>
        /// Returns true once a refresh succeeds or the fallback login finishes. It returns false
        /// after repeated general failures, and on an interactive process it rethrows an expired
        /// refresh token.
        /// </summary>
        public async Task<bool> RefreshAccessToken()
        {
            LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                .Error("Trying to Refresh Access Token");

            // Failures at counts 1, 2 and 3 bump the count to 4, and the next failure returns
            // false, so at most four attempts run back to back with no delay.
            var retriesCount = 1;
            var keepTrying = true;
            do {
                try
                {
                    // If _accessToken is null, as after logout, building the refresh form throws
                    // before any request, and that counts as a failed attempt.
                    _accessToken = await GetToken();
                    LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                        .Debug("RefreshAccessToken succeeded.");

                    keepTrying = false;
                }
                catch (RefreshTokenExpiredException ex) {
                    // A rejected refresh token is not sent again; the code either logs in afresh
                    // or rethrows.
                    LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                        .Error("RefreshTokenExpired. " + ex.ToString());

                    // Try to login with the login credentials on the desktop app.
                    // This will fail for other applications.
                    if (!Environment.UserInteractive)
                    {

                        // Only a non-interactive process reaches here. It uses UserID and Password
                        // from app settings, or the R2Config account with a generated password
                        // when no UserID is set; doLogin passes that password through unchanged.
                        string sUserID = null;
                        string sPassword = null;

                        try
                        {
                            sUserID = ConfigurationManager.AppSettings["UserID"];
                            sPassword = ConfigurationManager.AppSettings["Password"];
                        }
                        catch
                        {
                            // Cannot obtain credentials from the desktop app.
                        }

                        if (String.IsNullOrEmpty(sUserID))
                        {
                            sUserID = "R2Config";
                            sPassword = PasswordGenerator.GeneratePassword(sUserID, sUserID.ToLower());
                        }
                        // doLoginRetry only returns after a successful login, which doLogin has
                        // already stored as the new token, so the loop ends with success.
                        await doLoginRetry(sUserID, sPassword, null);
                        keepTrying = false;

                        sUserID = null;
                        sPassword = null;
                    }
                    else {
                        // This rethrow leaves the method; the general catch below does not see it,
                        // so no retry happens.
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                        .Error("RefreshAccessToken failed. retriesCount: " + retriesCount + ". ex:" + ex.ToString());
                    if (retriesCount <= 3) {
                        retriesCount = retriesCount + 1;
                    }
                    else {
                        LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                            .Error("RefreshAccessToken failed 3 Times. ex: " + ex.ToString());
                        keepTrying = false;
                        return false;
                    }
                }
            } while (keepTrying);

            LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                .Error("Trying to Refresh Access Token succeeded.");

            return true;
        }

        /// <summary>
        /// Refresh grant that sends the stored refresh token and the client credentials and builds
        /// a new AccessToken from the reply, with the same key rules as the password grant.
        /// </summary>
        private async Task<AccessToken> GetToken()
        {
            using (var client = new HttpClient())
            {
                IEnumerable<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("refresh_token", _accessToken.RefreshToken),
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("client_id", CLIENT_ID),
                    new KeyValuePair<string, string>("client_secret", CLIENT_SECRET)
                };

                HttpContent content = new FormUrlEncodedContent(postData);
                content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                client.BaseAddress = new Uri(this.BaseURL);
                client.DefaultRequestHeaders.Accept.Add(
                 new MediaTypeWithQualityHeaderValue("application/json"));

                var Response = await client.PostAsync(AUTH_TOKEN_URI, content);
                if (!Response.IsSuccessStatusCode)
                {
                    string responseBody = Response.Content.ReadAsStringAsync().Result;
                    //Log the bad response for troubleshooting
                    LogManager.GetCachedLogger(LogCategoriesEnum.Communication.DisplayName())
                        .Error("GetToken failed: . StatusCode: " + Response.StatusCode + ", responseBody: " + responseBody);

                    // https://github.com/IdentityServer/IdentityServer4/blob/main/src/IdentityServer4/ResponseHandling/TokenErrors.cs
                    if (responseBody.Contains("invalid_grant"))
                        {
                        // Any body containing invalid_grant is treated as an expired refresh
                        // token, which RefreshAccessToken handles apart from ordinary failures.
                        throw new RefreshTokenExpiredException(responseBody);
                    }

                    // Throw general exception as before.
                    throw new HttpException((int)Response.StatusCode, responseBody);
                }

                string jsonAsString = await Response.Content.ReadAsStringAsync();
                JObject token = JObject.Parse(jsonAsString);
                return new AccessToken(
                   Int64.Parse(token["expires_in"].ToString()),
                   token["access_token"].ToString(),
                   token["token_type"].ToString(),
                   token["refresh_token"].ToString()
                   );
            }
        }

        /// <summary>
        /// Only drops the in-memory token, with no server call; the delegating handler then sends
        /// requests without an Authorization header.
        /// </summary>
        public void logout() {
            _accessToken = null;
        }

        /// <summary>
        /// This function is responsible to login the database user in Authserver,
        /// retries if failed due to exception.
        /// </summary>
        public async Task<LoginStatus> doLoginRetry(string sUserID, string sPassword, string sDomainLDAP) 
        {
            // Loops forever with a 2 second pause until a login succeeds.
            LoginStatus loginStatus = await doLogin(sUserID, sPassword, sDomainLDAP);
            // Each pass calls doLogin with the original arguments, so domain prefixing and
            // password generation are applied once per attempt, never stacked.
            while (!loginStatus.LoginSuccessful)
            {
                LogManager.GetCachedLogger("Authentication").Error(
                    "Failed to Authenticate (to get token): " +
                    "ErrorCode: " + loginStatus.ErrorCode + ", ErrorDescription: " + loginStatus.ErrorDescription);
                await Task.Delay(2000);
                loginStatus = await doLogin(sUserID, sPassword, sDomainLDAP);
            }
            LogManager.GetCachedLogger("Authentication").Error("Logged in successfully.");
            return loginStatus;
        }

        /// <summary>
        /// This function is responsible to login with database user
        /// </summary>
        public async Task<LoginStatus> doLogin(string sUserID, string sPassword, string sDomainLDAP)
        {
            // A non-empty domain other than NONE sends the domain, a backslash and the user id,
            // with the password as given. Otherwise sUserID must not be null, since ToUpper runs
            // outside the try and its exception would reach the caller instead of a LoginStatus.
            if ((sDomainLDAP != "") && (sDomainLDAP != "NONE") && (sDomainLDAP != null))
            {
    
                sUserID = sDomainLDAP + @"\" + sUserID;
            }
            else
            {
                // password is generated from the hash for the function Auth_AccountGenerate.
                // We don't re-generate the if it is "R2CONFIG". pass through.
                if (sUserID.ToUpper() != "R2CONFIG")
                {
                    // A database user's password is derived from user id and typed password; the
                    // R2CONFIG match ignores case.
                    sPassword = PasswordGenerator.GeneratePassword(sUserID, sPassword);
                }
            }

            try
            {
                _accessToken = await GetToken(sUserID, sPassword);
                LogManager.GetCachedLogger("Authentication").Error("doLogin succeeded.");
            }
            catch (Exception ex)
            {
                LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                    .Error("doLogin failed: " +ex.ToString());

                // Starts with code -1 and empty text; only an HttpException replaces them with its
                // HTTP code and message.
                LoginStatus loginStat = new LoginStatus(false, -1, "");
                loginStat.LoginSuccessful = false;        
                if (ex is HttpException httpException) {
                    loginStat.ErrorCode = httpException.GetHttpCode();
                    loginStat.ErrorDescription = loginStat.ErrorCode + " " + httpException.Message;
                }
                else {
                    LogManager.GetCachedLogger(LogCategoriesEnum.Authentication.DisplayName())
                       .Error("doLogin failed: " + ex.ToString());
                    // Other exceptions keep code -1 and get a fixed message; their details go only
                    // to the log.
                    loginStat.ErrorDescription = "Login failed due to an internal server error.";
                }
                return loginStat;
            }
            // Success also carries -1, so callers must test LoginSuccessful, not ErrorCode.
            return new LoginStatus(true, -1, "");
        }
    }
}
