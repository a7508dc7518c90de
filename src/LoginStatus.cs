/*
 * Login result returned in place of an exception; a failed login carries the HTTP code, or -1 when
 * no HttpException was caught.
 */
namespace AuthServer.Proxy
{
    public class LoginStatus
    {
        public bool LoginSuccessful { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public LoginStatus(bool loginSuccessful, int errorCode, string errorDescription)
        {
            LoginSuccessful = loginSuccessful;
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }
    }
}
