// Stand-in for SatuSehat, the Ministry of Health's FHIR R4 server (not the real one): the OAuth2
// token endpoint (/satusehat/oauth2/v1), a FHIR store that assigns ids, keeps resources by type,
// answers reads and searches (/satusehat/fhir-r4/v1), and the TTE e-signature API (/tte) that
// checks X-Timestamp/X-Signature, keeps signed documents and answers their bytes.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    /// <summary>
    /// Imitates SatuSehat's token, FHIR and TTE endpoints with in-memory stores. Tokens issued here
    /// stay valid for as long as the process runs, though the answer gives expires_in 14399, unlike
    /// the real server, whose tokens expire.
    /// </summary>
    public static class SatuSehat
    {
        /// <summary>Client pairs the token endpoint accepts: client_id -> client_secret.</summary>
        public static readonly ConcurrentDictionary<string, string> Clients = new();

        /// <summary>The client key TTE signatures are made with.</summary>
        public static string TteClientKey { get; set; }

        private static readonly ConcurrentDictionary<string, bool> Tokens = new();
        private static readonly ConcurrentDictionary<string, JObject> Resources = new();
        private static readonly ConcurrentDictionary<string, byte[]> Documents = new();

        public static void MapSatuSehat(this WebApplication app)
        {
            app.MapPost("/satusehat/oauth2/v1/accesstoken", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (request.Query["grant_type"] != "client_credentials" || !Clients.TryGetValue(form["client_id"].ToString(), out var secret) || secret != form["client_secret"])
                {
                    return Results.Json(new { fault = new { faultstring = "Invalid client identifier" } }, statusCode: 401);
                }
                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                Tokens[token] = true;
                return Results.Json(new { client_id = form["client_id"].ToString(), access_token = token, token_type = "BearerToken", expires_in = 14399 });
            });

            var fhir = app.MapGroup("/satusehat/fhir-r4/v1");
            fhir.AddEndpointFilter(async (context, next) =>
            {
                var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
                return authorization.StartsWith("Bearer ") && Tokens.ContainsKey(authorization.Substring(7))
                    ? await next(context)
                    : Outcome(401, "security", "Invalid access token");
            });

            fhir.MapPost("/{type}", async (string type, HttpRequest request) =>
            {
                JObject resource;
                try
                {
                    resource = JsonConvert.DeserializeObject<JObject>(await request.ReadBodyAsync(), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                }
                catch (Exception)
                {
                    return Outcome(400, "structure", "Invalid JSON");
                }
                if ((string)resource["resourceType"] != type)
                {
                    return Outcome(400, "invalid", "resourceType must be " + type);
                }
                var reference = resource.SelectTokens("..reference").Select(r => r.ToString()).FirstOrDefault(r => r.EndsWith('/'));
                if (reference != null)
                {
                    return Outcome(400, "invalid", $"Reference {reference} names no id");
                }
                var id = Guid.NewGuid().ToString();
                resource["id"] = id;
                resource["meta"] = new JObject { ["versionId"] = "1", ["lastUpdated"] = DateTime.UtcNow.ToString("o") };
                Resources[type + "/" + id] = resource;
                return Results.Content(resource.ToString(), "application/json", statusCode: 201);
            });

            fhir.MapGet("/{type}/{id}", (string type, string id) =>
                Resources.TryGetValue(type + "/" + id, out var resource)
                    ? Results.Content(resource.ToString(), "application/json")
                    : Outcome(404, "not-found", $"Resource {type}/{id} not found"));

            fhir.MapGet("/{type}", (string type, HttpRequest request) =>
            {
                // Only identifier and organization narrow the search here; other parameters the
                // real server filters by, such as subject, leave every resource of the type in the
                // result.
                var found = Resources.Values.Where(r => (string)r["resourceType"] == type && request.Query.All(q => Matches(r, q.Key, q.Value.ToString()))).ToList();
                var bundle = new JObject
                {
                    ["resourceType"] = "Bundle",
                    ["type"] = "searchset",
                    ["total"] = found.Count,
                    ["entry"] = new JArray(found.Select(r => new JObject { ["resource"] = r })),
                };
                return Results.Content(bundle.ToString(), "application/json");
            });

            app.MapPost("/tte/{action}", async (string action, HttpRequest request) =>
            {
                var timestamp = request.Headers["X-Timestamp"].ToString();
                var signature = StandInHosts.Sha256Hex($"*{request.GetEncodedUrl()}:{timestamp}:{TteClientKey}*");
                if (string.IsNullOrEmpty(TteClientKey) || !DateTime.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var time)
                    || Math.Abs((DateTime.UtcNow - time).TotalMinutes) > 5 || request.Headers["X-Signature"] != signature)
                {
                    return Results.Json(new { message = "Invalid signature" }, statusCode: 401);
                }
                var body = JObject.Parse(await request.ReadBodyAsync());
                var id = (string)body["id"];
                switch (action)
                {
                    case "sign":
                        // The document is kept and later served back exactly as uploaded: no
                        // signature is added to the PDF, unlike the real TTE service.
                        Documents[id] = Convert.FromBase64String((string)body["document"]);
                        return Results.Json(new { message = "success", data = new[] { new { id } } });
                    case "details":
                        return Results.Json(new { data = Documents.ContainsKey(id) ? new[] { new { id, status = "signed" } } : Array.Empty<object>() });
                    case "report":
                        return Documents.TryGetValue(id, out var document) ? Results.File(document, "application/pdf") : Results.Json(new { message = "Document not found" }, statusCode: 404);
                    default:
                        return Results.NotFound();
                }
            });
        }

        /// <summary>Whether the resource matches a search parameter (identifier=system|value, organization=id).</summary>
        private static bool Matches(JObject resource, string name, string value) => name switch
        {
            "identifier" => resource["identifier"]?.Any(i => value == (value.Contains('|') ? (string)i["system"] + "|" : "") + (string)i["value"]) == true,
            "organization" => (string)resource["managingOrganization"]?["reference"] == "Organization/" + value,
            _ => true,
        };

        private static IResult Outcome(int status, string code, string diagnostics) => Results.Content(new JObject
        {
            ["resourceType"] = "OperationOutcome",
            ["issue"] = new JArray { new JObject { ["severity"] = "error", ["code"] = code, ["diagnostics"] = diagnostics } },
        }.ToString(), "application/json", statusCode: status);
    }
}
