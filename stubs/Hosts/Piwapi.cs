// Stands in for Piwapi, the WhatsApp gateway: takes a message (multipart) when its account and
// secret match the configuration (Piwapi:Account, Piwapi:Secret) and keeps it in its outbox.
using System.Collections.Concurrent;

namespace Hosts
{
    public static class Piwapi
    {
        /// <summary>The messages taken, each as its form fields.</summary>
        public static readonly ConcurrentQueue<Dictionary<string, string>> Outbox = new();

        public static void MapPiwapi(this WebApplication app)
        {
            app.MapPost("/piwapi/send/whatsapp", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var account = app.Configuration["Piwapi:Account"];
                if (string.IsNullOrEmpty(account) || form["account"] != account || form["secret"] != app.Configuration["Piwapi:Secret"])
                    return Results.Json(new { status = 401, message = "Invalid API secret or account!", data = false }, statusCode: 401);
                if (string.IsNullOrEmpty(form["recipient"]) || string.IsNullOrEmpty(form["message"]))
                    return Results.Json(new { status = 400, message = "Recipient and message are required!", data = false }, statusCode: 400);

                var message = form.ToDictionary(field => field.Key, field => field.Value.ToString());
                message.Remove("secret");
                Outbox.Enqueue(message);
                return Results.Json(new { status = 200, message = "WhatsApp message has been queued for sending!", data = new { messageId = Outbox.Count } });
            });
        }
    }
}
