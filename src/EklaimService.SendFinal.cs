/*
 * Finalizes a claim by sending a claim_final request, keyed by the SEP number and the coder's NIK,
 * through InacbgRequest. When the reply carries metadata code 200, it marks the case FINAL and
 * stores the grouper's tarifCbg as the case's charge. Any exception is logged with the case id and
 * reported as false.
 */
using CoreRepositories.Interfacases;
using Hangfire;
using Hangfire.States;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.XPath;


namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        public async Task<bool> Send_Final(string noSep, string empId, string caseId)
        {
            try
            {
                // The metadata.method value picks the claim_final operation, and data carries the
                // SEP number plus empId as the coder NIK.
                var values = new JObject
                {
                    ["metadata"] = new JObject { ["method"] = "claim_final" },
                    ["data"] = new JObject
                    {
                        ["nomor_sep"] = noSep,
                        ["coder_nik"] = empId
                    }
                };
                var result = await InacbgRequest(values);
                // Only code 200 counts as success; any other code returns false and leaves the
                // local claim and charge records untouched.
                if (result.metadata.code == 200)
                {
                    await UpdateClaim("FINAL", caseId);

                    // Whether a charge row already exists for the case decides between updating
                    // its INA tariff and inserting a new row with the same grouper tarifCbg.
                    var bpjs = (await GetBpjsChargeByCaseIdAsync(caseId));
                    var hasil = await SelectHasilGrouperAsync(caseId);
                    if (bpjs is not null)
                    {
                        await UpdateBiayaInaAsync(caseId, hasil.tarifCbg);
                    }
                    else
                    {
                        await InsertBpjsChargeAsync(caseId, hasil.tarifCbg);
                    }
                    

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
				// Exceptions from the request or from any later database step end here, so the
				// caller sees false.
				logger.LogError(ex, "Error Send Final data " + caseId);
				return false;
			}
        }

    }


}
