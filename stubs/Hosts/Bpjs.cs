// Stand-in for the BPJS web services (VClaim, Antrean, Aplicares, Apotek, i-Care) under /bpjs/{service}/...:
// checks X-Cons-ID/X-Timestamp/X-Signature against its consumers, keeps what is POSTed or PUT per service
// path (and VClaim's SEPs by noSep, participants by noKartu), and answers encrypted as BPJS does (LZ-string,
// then AES-256-CBC keyed by SHA-256(ConsID+ConsSecret+timestamp)).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    public static class Bpjs
    {
        private static readonly ConcurrentDictionary<string, string> consumers = new();
        private static readonly ConcurrentDictionary<string, JToken> store = new();
        private static readonly ConcurrentDictionary<string, JObject> seps = new(), participants = new();

        /// <summary>Registers a consumer whose signed requests are accepted.</summary>
        public static void AddConsumer(string consId, string consSecret) => consumers[consId] = consSecret;

        public static void MapBpjs(this WebApplication app)
        {
            app.Map("/bpjs/{service}/{**path}", async (HttpContext context, string service, string path) =>
            {
                var request = context.Request;
                string consId = request.Headers["X-Cons-ID"], timestamp = request.Headers["X-Timestamp"];
                var metaKey = service is "antrean" or "aplicares" ? "metadata" : "metaData";
                IResult Answer(object code, string message, JToken response, int status = 200)
                {
                    var answer = new JObject { [metaKey] = new JObject { ["code"] = JToken.FromObject(code), ["message"] = message } };
                    // Antrean and Aplicares refuse with the metadata alone; VClaim and the others add "response": null.
                    if (status == 200 || metaKey == "metaData")
                        answer["response"] = response ?? JValue.CreateNull();
                    return Results.Content(answer.ToString(Formatting.None), "application/json", null, status);
                }

                if (consId == null || !consumers.TryGetValue(consId, out var secret)
                    || request.Headers["X-Signature"] != Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(consId + "&" + timestamp))))
                    return Answer("401", "Authentication failed", null, 401);

                var key = service + "/" + path;
                JToken payload;
                if (HttpMethods.IsPost(request.Method) || HttpMethods.IsPut(request.Method))
                {
                    // Whatever is posted or put is stored and sent back as the response, where
                    // BPJS answers with the result of the action rather than echoing the request
                    // body.
                    payload = store[key] = JToken.Parse(await request.ReadBodyAsync());
                    if (service == "vclaim")
                    {
                        foreach (var noSep in payload.SelectTokens("$..noSep"))
                            seps[(string)noSep] = (JObject)noSep.Parent.Parent;
                        foreach (var noKartu in payload.SelectTokens("$..peserta.noKartu"))
                            participants[(string)noKartu] = (JObject)noKartu.Parent.Parent;
                    }
                }
                else if (!store.TryGetValue(key, out payload) && service == "vclaim")
                    payload = FindVclaim(path.Split('/'));
                if (payload == null)
                    return Answer("201", "Data tidak ditemukan", null);

                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(consId + secret + timestamp));
                using var aes = Aes.Create();
                aes.Key = hash;
                var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(Compress(payload.ToString(Formatting.None))), hash[..16]);
                return Answer(service switch { "aplicares" => 1, "antrean" => 200, _ => "200" }, "OK", Convert.ToBase64String(encrypted));
            });
        }

        /// <summary>VClaim's SEP/{noSep} and Peserta/nokartu/{noKartu}/tglSEP/{date}, from the SEPs and participants stored.</summary>
        private static JToken FindVclaim(string[] segments)
        {
            if (segments.Length == 2 && segments[0] == "SEP")
                return seps.GetValueOrDefault(segments[1]);
            // The tglSEP date segment is ignored, so the participant comes back as last posted
            // whatever date is asked, unlike VClaim, which reports the participant's status as of
            // that date.
            if (segments.Length == 5 && segments[0] == "Peserta" && segments[1] == "nokartu" && participants.TryGetValue(segments[2], out var peserta))
                return new JObject { ["peserta"] = peserta };
            return null;
        }

        /// <summary>LZ-string compressToEncodedURIComponent.</summary>
        private static string Compress(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+-$";
            var dictionary = new Dictionary<string, int>();
            var toCreate = new HashSet<string>();
            var output = new StringBuilder();
            int enlargeIn = 2, dictSize = 3, numBits = 2, val = 0, position = 0;
            void Write(int value, int bits)
            {
                for (int i = 0; i < bits; i++, value >>= 1)
                {
                    val = (val << 1) | (value & 1);
                    if (position == 5) { output.Append(alphabet[val]); val = 0; position = 0; }
                    else position++;
                }
            }
            void Emit(string w)
            {
                if (toCreate.Remove(w))
                {
                    bool wide = w[0] >= 256;
                    Write(wide ? 1 : 0, numBits);
                    Write(w[0], wide ? 16 : 8);
                    if (--enlargeIn == 0) enlargeIn = 1 << numBits++;
                }
                else Write(dictionary[w], numBits);
                if (--enlargeIn == 0) enlargeIn = 1 << numBits++;
            }
            var w = "";
            foreach (var ch in text)
            {
                var c = ch.ToString();
                if (dictionary.TryAdd(c, dictSize)) { dictSize++; toCreate.Add(c); }
                if (dictionary.ContainsKey(w + c)) w += c;
                else { Emit(w); dictionary[w + c] = dictSize++; w = c; }
            }
            if (w != "") Emit(w);
            Write(2, numBits);
            while (true)
            {
                val <<= 1;
                if (position == 5) { output.Append(alphabet[val]); break; }
                position++;
            }
            return output.ToString();
        }
    }
}
