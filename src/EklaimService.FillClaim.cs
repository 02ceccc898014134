/*
 * Sends claim data for one SEP number to the grouper service through InacbgRequest and reduces the
 * outcome to a boolean.
 */
using System;
using System.Threading.Tasks;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        public async Task<bool> FillClaim(string noSep, dynamic data)
        {
            try
            {
                // The metadata names the set_claim_data method and carries the SEP number. The
                // caller's data object goes under data unchanged.
                var requestData = new JObject
        {
            { "metadata", new JObject
                {
                    { "method", "set_claim_data" },
                    { "nomor_sep", noSep }
                }
            },
            { "data", data }
        };

                var response = await InacbgRequest(requestData);
                // Only a metadata code of 200 counts as success. Any other code returns false, and
                // so does an exception, after it is logged.
                var result = response.metadata.code;
                if (result == 200)
                {
                    return true;
                }
                return false;
            }
            catch (Exception x)
            {
                logger.LogError(x, "[Eklaim.FillClaim] Error " + x.Message);
                return false;
            }
        }
    }
}
