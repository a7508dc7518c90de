/*
 * Signals a refresh-grant rejection whose response body mentions invalid_grant.
 */
using System;

namespace AuthServer.Proxy
{
    public class RefreshTokenExpiredException : Exception
    {
        public RefreshTokenExpiredException(string details) : base(details)
        {
        }
    }
}
