// Stands in for Sertisign, the e-signing vendor: takes documents with their signers (multipart,
// header apikey = configuration Sertisign:ApiKey), keeps them under a new transaction id and
// serves each document back by URL as its signed copy (the stand-in does not stamp the PDF).
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    public static class Sertisign
    {
        private static readonly ConcurrentDictionary<string, (string Name, byte[] Content)> documents = new();

        public static void MapSertisign(this WebApplication app)
        {
            app.MapPost("/sertisign/upload/qr-multi", async (HttpRequest request) =>
            {
                var apiKey = app.Configuration["Sertisign:ApiKey"];
                if (string.IsNullOrEmpty(apiKey) || request.Headers["apikey"] != apiKey)
                    return Results.Json(new { message = "invalid api key" }, statusCode: 401);
                var form = await request.ReadFormAsync();
                var files = form.Files.GetFiles("document");
                JArray signers;
                try { signers = JArray.Parse(form["signer"]); }
                catch (Exception) { signers = new JArray(); }
                if (signers.Count == 0 || files.Count == 0)
                    return Results.Json(new { message = "signer and document are required" }, statusCode: 400);

                var transactionId = Guid.NewGuid().ToString("N");
                var urls = new List<object>();
                for (var i = 0; i < files.Count; i++)
                {
                    using var stream = new MemoryStream();
                    await files[i].CopyToAsync(stream);
                    documents[transactionId + "/" + i] = (files[i].FileName, stream.ToArray());
                    urls.Add(new { file_name = files[i].FileName, url = $"{request.Scheme}://{request.Host}/sertisign/files/{transactionId}/{i}" });
                }
                return Results.Json(new { message = "success upload document", data = new { transaction_id = transactionId, documents = urls } });
            });

            app.MapGet("/sertisign/files/{transactionId}/{index}", (string transactionId, int index) =>
                documents.TryGetValue(transactionId + "/" + index, out var document)
                    ? Results.File(document.Content, "application/pdf", document.Name)
                    : Results.NotFound());
        }
    }
}
