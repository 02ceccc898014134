// Stand-ins for the outside web services that the library calls (not the real servers). Each part
// keeps an in-memory store and does its protocol's work; the tests start them in-process.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Hosts
{
    public static class StandInHosts
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.MapBpjs();
            app.MapEklaim();
            app.MapSertisign();
            app.MapPiwapi();
            app.MapAdmedika();
            app.MapSatuSehat();
            app.MapDocuments();
            return app;
        }

        /// <summary>Starts the stand-ins on a free loopback port and returns their base URL (no trailing slash).</summary>
        public static string Start(out WebApplication app)
        {
            app = Build(new[] { "--urls", "http://127.0.0.1:0" });
            app.Start();
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        internal static Task<string> ReadBodyAsync(this HttpRequest request) => new StreamReader(request.Body).ReadToEndAsync();

        internal static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
