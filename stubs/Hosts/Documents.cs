// Stands in for the systems that hold the claim documents: the anamnesis service of AHIS (renders a
// case's resume, kept here as its lines, as a PDF and answers its web path and signing time) under
// /anamnesis/, the lab system VCLAB (keeps and answers a case's lab results) under /vclab/, and the
// local E-Klaim signing service under /eklaim-local/: from the query (@source, @documentId, @transactionId,
// @filename) it renders the report job that procedure
// sppa.Sp_SaveDocumentOutputAndOutboxAndStimulsoftNew saved in the database of configuration
// Sppa:Database, stamps it as signed when the Authorization header is configuration Signing:Token,
// and serves the signed PDF by URL.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Hosts
{
    public static class Documents
    {
        private static readonly ConcurrentDictionary<string, JObject> resumes = new();
        private static readonly ConcurrentDictionary<string, string> labResults = new();
        private static readonly ConcurrentDictionary<string, byte[]> files = new();

        public static void MapDocuments(this WebApplication app)
        {
            // A resume of a case ("resume-jalan", "resume-inap"): {"lines": [...], "signedAt": "yyyy-MM-dd HH:mm:ss"}.
            app.MapPost("/anamnesis/cases/{caseId}/{kind}", async (string caseId, string kind, HttpRequest request) =>
            {
                resumes[caseId + "/" + kind] = JObject.Parse(await request.ReadBodyAsync());
                return Results.Ok();
            });
            app.MapGet("/anamnesis/cases/{caseId}/{kind}/{copy}", (string caseId, string kind, string copy, HttpRequest request) =>
            {
                if (!resumes.TryGetValue(caseId + "/" + kind, out var resume))
                    return Results.NotFound();
                var lines = resume["lines"].Values<string>().ToList();
                if (copy == "signed")
                    lines.Add("Ditandatangani " + resume["signedAt"]);
                return Results.Json(new { path = Store(request, "anamnesis", Render(lines)), dateTimeSigned = (string)resume["signedAt"] });
            });
            app.MapGet("/{service}/files/{id}", (string id) => files.TryGetValue(id, out var pdf) ? Results.File(pdf, "application/pdf") : Results.NotFound());

            app.MapPost("/vclab/dokumen-klaim/laboratorium/{caseId}", async (string caseId, HttpRequest request) =>
            {
                labResults[caseId] = JArray.Parse(await request.ReadBodyAsync()).ToString();
                return Results.Ok();
            });
            app.MapGet("/vclab/dokumen-klaim/laboratorium/{caseId}", (string caseId) =>
                Results.Content(labResults.TryGetValue(caseId, out var results) ? results : "[]", "application/json"));

            app.MapGet("/eklaim-local/signing/manual-sign-and-stamp", (HttpRequest request) =>
            {
                var token = app.Configuration["Signing:Token"];
                if (string.IsNullOrEmpty(token) || request.Headers.Authorization != token)
                    return Results.Json(new { success = false, message = "unauthorized" }, statusCode: 401);
                var form = request.Query;
                using var connection = new SqliteConnection(app.Configuration["Sppa:Database"]);
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "select sppaManagementCode, dataContext from DocumentOutput where documentId = $documentId and transactionId = $transactionId";
                command.Parameters.AddWithValue("$documentId", (string)form["@documentId"]);
                command.Parameters.AddWithValue("$transactionId", (string)form["@transactionId"]);
                using var job = command.ExecuteReader();
                if (!job.Read())
                    return Results.Json(new { success = false, message = "document not found" });
                var lines = new List<string> { "Laporan " + job.GetString(0) + " " + form["@documentId"] };
                foreach (JObject row in JArray.Parse(job.GetString(1)))
                    lines.Add(string.Join("  ", row.Properties().Select(p => p.Name + ": " + p.Value)));
                lines.Add("Ditandatangani secara elektronik (" + form["@source"] + ")");
                var pdf = Render(lines);
                return Results.Json(new
                {
                    success = true,
                    data = new { downloadUrl = Store(request, "eklaim-local", pdf), filename = (string)form["@filename"], sha1 = Convert.ToHexString(SHA1.HashData(pdf)).ToLowerInvariant(), string64 = Convert.ToBase64String(pdf) }
                });
            });
        }

        /// <summary>A one-page A4 PDF of the lines, in Helvetica 10.</summary>
        private static byte[] Render(List<string> lines)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            for (var i = 0; i < lines.Count; i++)
                page.AddText(lines[i], 10, new PdfPoint(40, 800 - 16 * i), font);
            return builder.Build();
        }

        /// <summary>Keeps the PDF and answers its URL.</summary>
        internal static string Store(HttpRequest request, string service, byte[] pdf)
        {
            var id = Guid.NewGuid().ToString("N");
            files[id] = pdf;
            return $"{request.Scheme}://{request.Host}/{service}/files/{id}";
        }
    }
}
