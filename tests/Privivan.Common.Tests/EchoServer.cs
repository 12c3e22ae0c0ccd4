using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Privivan.Common.Tests
{
    /// <summary>
    /// Starts the stand-in API of stubs/EchoApi in-process on 127.0.0.1, on a port chosen at run time.
    /// </summary>
    public sealed class EchoServer : IAsyncLifetime
    {
        private WebApplication _app;

        public string Url { get; private set; }

        public async Task InitializeAsync()
        {
            _app = EchoApp.Build(new[] {"--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"});
            await _app.StartAsync();
            Url = _app.Urls.First() + "/";
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
        }
    }
}
