// Stand-in for the E-Klaim (INA-CBG) web service ws.php (not the real server): requests and answers are
// AES-256-CBC encrypted with the hospital's key and signed with the first 10 bytes of an HMAC-SHA256;
// claims are kept by SEP number and grouped by a small rule table of its own.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    /// <summary>
    /// Answers encrypted E-Klaim calls from an in-memory claim table. Unlike the real INA-CBG
    /// grouper, stage 1 grouping here only picks from the four rows of Rules. Any other primary
    /// diagnosis groups as X-0-98-X, GROUPING ERROR, with tariff 0.
    /// </summary>
    public static class Eklaim
    {
        /// <summary>The key this E-Klaim gives the hospital (setting "Eklaim:Key" replaces it).</summary>
        public const string DefaultKey = "e9833310628ec44cd715b3fc346a4d60355b5bce9b77f25734a0266af66555b2";

        // Primary diagnosis prefix, procedure prefix (null: any), CBG code, description, tariff, special CMG option.
        private static readonly (string Diagnosis, string Procedure, string Code, string Description, decimal Tariff, string[] Special)[] Rules =
        {
            ("I21", "36.0", "I-1-06-II", "PROSEDUR JANTUNG PERKUTAN SEDANG", 35000000, new[] { "YY-01-II", "STENT KORONER", "Special Prosthesis" }),
            ("I21", null, "I-4-12-II", "INFARK MIOKARD AKUT SEDANG", 9000000, null),
            ("A01", null, "A-4-14-I", "DEMAM TIFOID RINGAN", 3000000, null),
            ("J18", null, "J-4-16-I", "PNEUMONIA RINGAN", 4500000, null),
        };

        public static void MapEklaim(this WebApplication app)
        {
            var claims = new ConcurrentDictionary<string, JObject>();
            app.MapPost("/eklaim/ws.php", async (HttpRequest request) =>
            {
                var key = Convert.FromHexString(app.Configuration["Eklaim:Key"] ?? DefaultKey);
                var packet = Convert.FromBase64String(string.Concat((await request.ReadBodyAsync()).Split('\r', '\n')));
                if (!HMACSHA256.HashData(key, packet[26..])[..10].SequenceEqual(packet[..10]))
                {
                    return Results.Text("SIGNATURE_NOT_MATCH");
                }
                using var aes = Aes.Create();
                aes.Key = key;
                var call = JObject.Parse(Encoding.UTF8.GetString(aes.DecryptCbc(packet[26..], packet[10..26])));
                var iv = RandomNumberGenerator.GetBytes(16);
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(Answer(claims, call).ToString(Formatting.None)), iv);
                var sealedAnswer = HMACSHA256.HashData(key, cipher)[..10].Concat(iv).Concat(cipher).ToArray();
                return Results.Text("----BEGIN ENCRYPTED DATA----\n" + Convert.ToBase64String(sealedAnswer) + "\n----END ENCRYPTED DATA----\n");
            });
        }

        private static JObject Answer(ConcurrentDictionary<string, JObject> claims, JObject call)
        {
            var method = (string)call["metadata"]?["method"];
            var sep = (string)(call["metadata"]?["nomor_sep"] ?? call["data"]?["nomor_sep"]);
            if (method == "set_claim_data" && sep != null)
            {
                claims.TryAdd(sep, new JObject());
            }
            if (sep == null || !claims.TryGetValue(sep, out var claim))
            {
                return Result(400, "Klaim tidak ditemukan");
            }
            if ((string)claim["status"] == "final")
            {
                return Result(400, "Klaim sudah final");
            }
            switch (method)
            {
                case "set_claim_data":
                    claim["data"] = call["data"];
                    return Result(200, "Ok");
                case "inacbg_diagnosa_set":
                    claim["diagnosa"] = call["data"]?["diagnosa"];
                    return Result(200, "Ok");
                case "inacbg_procedure_set":
                    claim["procedure"] = call["data"]?["procedure"];
                    return Result(200, "Ok");
                case "grouper" when (string)call["metadata"]["stage"] == "1":
                    return Group(claim);
                case "claim_final":
                    if (claim["cbg"] == null || string.IsNullOrEmpty((string)call["data"]?["coder_nik"]))
                    {
                        return Result(400, "Klaim belum digrouping atau NIK coder kosong");
                    }
                    claim["status"] = "final";
                    claim["coder_nik"] = call["data"]["coder_nik"];
                    return Result(200, "Ok");
            }
            return Result(400, "Method tidak dikenal");
        }

        /// <summary>Stage 1: the first rule whose diagnosis prefix fits the primary diagnosis and whose procedure prefix (if any) fits a procedure.</summary>
        private static JObject Group(JObject claim)
        {
            var diagnoses = ((string)claim["diagnosa"] ?? "").Split('#');
            var procedures = ((string)claim["procedure"] ?? "").Split('#', StringSplitOptions.RemoveEmptyEntries);
            var rule = Rules.FirstOrDefault(r => diagnoses[0].Length > 0 && diagnoses[0].StartsWith(r.Diagnosis, StringComparison.OrdinalIgnoreCase)
                && (r.Procedure == null || procedures.Any(p => p.StartsWith(r.Procedure))));
            claim["cbg"] = rule.Code ?? "X-0-98-X";
            var answer = Result(200, "Ok");
            answer["response_inacbg"] = new JObject
            {
                ["cbg"] = new JObject { ["code"] = claim["cbg"], ["description"] = rule.Description ?? "GROUPING ERROR" },
                ["tariff"] = rule.Tariff.ToString(),
            };
            if (rule.Special != null)
            {
                answer["special_cmg_option"] = new JArray(new JObject { ["code"] = rule.Special[0], ["description"] = rule.Special[1], ["type"] = rule.Special[2] });
            }
            return answer;
        }

        private static JObject Result(int code, string message)
        {
            return new JObject { ["metadata"] = new JObject { ["code"] = code, ["message"] = message } };
        }
    }
}
