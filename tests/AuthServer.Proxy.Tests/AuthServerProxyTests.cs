using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuthServer.Proxy.Tests
{
    public class AuthServerProxyTests
    {
        private readonly string _url = "http://127.0.0.1:" + FreePort() + "/";

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task Login_fails_with_internal_error_when_the_server_is_unreachable()
        {
            AuthServerProxy.Instance.Configure(_url);
            LoginStatus status = await AuthServerProxy.Instance.doLogin("alice", "secret", null);
            Assert.False(status.LoginSuccessful);
            Assert.Equal(-1, status.ErrorCode);
            Assert.Equal("Login failed due to an internal server error.", status.ErrorDescription);
        }
    }
}
