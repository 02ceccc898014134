// Stands in for Sertisign, the e-signing vendor: takes documents with their signers (multipart,
// header apikey = configuration Sertisign:ApiKey), answers a new transaction id and serves
// each document back by URL from the file store of Documents.cs as its signed copy (the stand-in does not stamp the PDF).
using Newtonsoft.Json.Linq;

namespace Hosts
{
    public static class Sertisign
    {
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
                    urls.Add(new { file_name = files[i].FileName, url = Documents.Store(request, "sertisign", stream.ToArray()) });
                }
                return Results.Json(new { message = "success upload document", data = new { transaction_id = transactionId, documents = urls } });
            });
        }
    }
}
