/*
 * Carries an auth server error as an integer code and description, used to raise an HttpException.
 */
namespace AuthServer.Proxy
{
    public class AuthBadResponse
    {
        public int Error { get; set; }

        public string ErrorDescription { get; set; }

        public AuthBadResponse(int error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
        }
    }
}
