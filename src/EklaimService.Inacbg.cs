/*
 * Private helpers behind the E-Klaim calls: the encrypted request exchange, plus Dapper statements
 * that read and write ResumeINACBG and bpjs_charge rows by case id. The grouping and claim methods
 * call InacbgRequest for each remote step and then these statements to store results. Every
 * statement here uses the shared connection field.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services
{
    public partial class EklaimService
    {
        /// <summary>
        /// Sends one request to the E-Klaim web service: AES-256-CBC with the key, a 10-byte HMAC-SHA256
        /// signature in front (sig, iv, ciphertext, Base64); the answer comes back the same way between
        /// BEGIN/END lines and is checked and decrypted.
        /// </summary>
        private async Task<dynamic> InacbgRequest(JObject request)
        {
            // The configured hex key must decode to 32 bytes (64 hex characters) for AES-256. The
            // same bytes also serve as the HMAC key.
            var key = Convert.FromHexString(eklaimSetting.Value.EklaimKey);
            using var aes = Aes.Create();
            aes.Key = key;
            // Each request gets a fresh random 16-byte IV. EncryptCbc pads with PKCS7 by default.
            var iv = RandomNumberGenerator.GetBytes(16);
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(request.ToString(Formatting.None)), iv);
            // The body is 10 signature bytes, then 16 IV bytes, then the ciphertext. The
            // ciphertext therefore starts at byte 26, an offset the response parsing also relies
            // on.
            var body = Convert.ToBase64String(HMACSHA256.HashData(key, cipher)[..10].Concat(iv).Concat(cipher).ToArray());
            var response = await httpClient.PostAsync(eklaimSetting.Value.EklaimUrl, new StringContent(body));
            // The first and last lines are dropped as the BEGIN/END markers, and the lines between
            // them are joined before Base64 decoding. A reply too short to contain these parts
            // throws.
            var lines = (await response.Content.ReadAsStringAsync()).Trim().Split('\n');
            var answer = Convert.FromBase64String(string.Concat(lines[1..^1]).Trim());
            // The signature is recomputed over the ciphertext only, and its first 10 bytes are
            // compared with the received ones before anything is decrypted.
            if (!HMACSHA256.HashData(key, answer[26..])[..10].SequenceEqual(answer[..10]))
            {
                throw new CryptographicException("SIGNATURE_NOT_MATCH");
            }
            // The decrypted text must be a JSON object. It is returned as dynamic, so callers read
            // fields such as metadata.code directly.
            return JObject.Parse(Encoding.UTF8.GetString(aes.DecryptCbc(answer[26..], answer[10..26])));
        }

        private async Task UpdateInacbgDiagPro(string caseId, string diagnosa, string prosedur)
        {
            await connection.ExecuteAsync("update ResumeINACBG set diagnosa = @diagnosa, prosedur = @prosedur where [case id] = @caseId", new { caseId, diagnosa, prosedur });
        }

        private async Task UpdateBpjsChargeAsync(string caseId, string cbg, string desc, decimal tarifLow, decimal tarifHigh, string diag, string proc)
        {
            // Update, then insert-if-missing, in one batch. An existing row for the case id is
            // overwritten; with none, the insert adds a row holding the same values.
            await connection.ExecuteAsync(@"update bpjs_charge set KodeCBG = @cbg, DeskripsiCBG = @desc, TarifLow = @tarifLow, TarifHigh = @tarifHigh, Diagnosa = @diag, Prosedur = @proc where caseid = @caseId;
                insert into bpjs_charge (caseid, KodeCBG, DeskripsiCBG, TarifLow, TarifHigh, Diagnosa, Prosedur) select @caseId, @cbg, @desc, @tarifLow, @tarifHigh, @diag, @proc where not exists (select 1 from bpjs_charge where caseid = @caseId)",
                new { caseId, cbg, desc, tarifLow, tarifHigh, diag, proc });
        }

        /// <summary>The special CMG options of one type (procedure, prosthesis, investigation, drug), codes and descriptions joined by '#'.</summary>
        private async Task UpdateSpecialCmg(string caseId, string codes, string descs, string type)
        {
            // The type is spliced into the column names, so it must be one of the four values
            // Grouping1 passes, each naming real special_ columns.
            await connection.ExecuteAsync($"update bpjs_charge set special_{type} = @codes, special_{type}_desc = @descs where caseid = @caseId", new { caseId, codes, descs });
        }

        private async Task UpdateClaim(string status, string caseId)
        {
            await connection.ExecuteAsync("update ResumeINACBG set status = @status where [case id] = @caseId", new { caseId, status });
        }

        private async Task<dynamic> GetBpjsChargeByCaseIdAsync(string caseId)
        {
            return await connection.QueryFirstOrDefaultAsync("select * from bpjs_charge where caseid = @caseId", new { caseId });
        }

        private async Task<dynamic> SelectHasilGrouperAsync(string caseId)
        {
            // Returns TarifHigh under the alias tarifCbg, or null when the case has no bpjs_charge
            // row.
            return await connection.QueryFirstOrDefaultAsync("select TarifHigh as tarifCbg from bpjs_charge where caseid = @caseId", new { caseId });
        }

        private async Task UpdateBiayaInaAsync(string caseId, decimal biaya)
        {
            await connection.ExecuteAsync("update bpjs_charge set BiayaINA = @biaya where caseid = @caseId", new { caseId, biaya });
        }

        private async Task InsertBpjsChargeAsync(string caseId, decimal biaya)
        {
            // A plain insert of only the case id and cost. Unlike UpdateBpjsChargeAsync, it does
            // not check for an existing row first.
            await connection.ExecuteAsync("insert into bpjs_charge (caseid, BiayaINA) values (@caseId, @biaya)", new { caseId, biaya });
        }
    }
}
