/*
 * Holds one token reply from the auth server; the full constructor also reads the access token's
 * own JWT expiry, so callers can test ExpirationTime without tracking the lifetime in seconds.
 */
using System;
using System.IdentityModel.Tokens.Jwt;

namespace AuthServer.Proxy
{
    public class AccessToken
    {
        public long ExpiredNumber { get; set; }
        public string _AccessToken { get; set; }
        public string RefreshToken { get; set; }

        public string TokenType { get; set; }

        public DateTime ExpirationTime { get; set; }
        public AccessToken()
        {
        }
        public AccessToken(long expiredNumber, string accessToken, string tokenType, string refreshToken = "")
        {
            ExpiredNumber = expiredNumber;
            _AccessToken = accessToken;
            RefreshToken = refreshToken;
            TokenType = tokenType;
            // Throws if the access token is not a JWT the handler can read; expiredNumber plays no
            // part here.
            ExpirationTime = new JwtSecurityTokenHandler().ReadToken(_AccessToken).ValidTo;
        }
    }

}
