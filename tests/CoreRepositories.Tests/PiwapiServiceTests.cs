/*
 * Sends messages through IPiwapiService and checks what the gateway received, as recorded in
 * Piwapi.Outbox. Each message text carries a fresh id, so lookups in the shared outbox match only
 * this test's message.
 */
using CoreEntities.DTO;
using CoreRepositories.Interfacases;
using Hosts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class PiwapiServiceTests
    {
        private readonly ServicesFixture fixture;

        public PiwapiServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task SendMessage_GatewayTakesDocumentMessage()
        {
            // The fresh id makes this text unique among the outbox messages.
            var text = "Hasil lab " + ServicesFixture.Id();

            Assert.True(await fixture.Service<IPiwapiService>().SendMessage("81234567890", "https://rs.example/hasil-lab.pdf", "document", "hasil-lab.pdf", text));

            var message = Piwapi.Outbox.Single(m => m["message"] == text);
            // The local number is sent with "+62" in front of it.
            Assert.Equal("+6281234567890", message["recipient"]);
            // The "document" argument is not passed through as it is; the gateway receives the
            // type "pdf".
            Assert.Equal("pdf", message["document_type"]);
            Assert.Equal("https://rs.example/hasil-lab.pdf", message["document_url"]);
        }

        [Fact]
        public async Task SendMessage_GatewayRefusesSecret_False()
        {
            // Changing ApiSecret on this provider's options makes the gateway refuse the request.
            // SendMessage then reports false instead of throwing, and the message never reaches
            // the outbox.
            var services = fixture.Services();
            services.GetRequiredService<IOptions<PiwapiSetting>>().Value.ApiSecret = "wrong-secret";
            var text = "Hasil lab " + ServicesFixture.Id();

            Assert.False(await services.GetRequiredService<IPiwapiService>().SendMessage("81234567890", "https://rs.example/a.pdf", "document", "a.pdf", text));
            Assert.DoesNotContain(Piwapi.Outbox, m => m["message"] == text);
        }
    }
}
