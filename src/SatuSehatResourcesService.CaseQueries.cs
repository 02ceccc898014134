/*
 * Exposes the case-level entry points of the service. Two thin wrappers forward to the encounter
 * and drug-dispense senders with their arguments reordered. Three reads call stored procedures on
 * the instance's shared connection, passing the case id (and, for encounters, the patient NIK and
 * type). GetEncounter supplies the row whose columns PostEncounterAsync reads to build its
 * request.
 */
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Numerics;

namespace CoreRepositories.Services
{
    public partial class SatuSehatResourcesService : ISatuSehatResourcesService
    {
        public async Task<bool> SendPharmacyDrugDispense(string caseId, string createBy, string patientNik, string nakesNik, string type)
        {
            // Forwards with createBy moved after the two NIKs, so SendPharmacyDrugDispenses
            // receives (caseId, patientNik, nakesNik, createBy, type) rather than this method's
            // own order.
            return await SendPharmacyDrugDispenses(caseId, patientNik, nakesNik, createBy, type);
        }

        public async Task<List<object>> GetMedication(string kodeKunjungan)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@caseId", kodeKunjungan);

            // Rows come back as untyped objects, so their columns can only be read by name through
            // dynamic access.
            var result = await connection.QueryAsync<object>("SP_SATU_SEHAT_MEDICATION", parameters, commandType: CommandType.StoredProcedure);
            if (result == null)
            {
                return null;
            }
            else
            {
                return result.ToList();
            }
        }
        public async Task<object> GetMedicationRequest(string kodeKunjungan)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@caseId", kodeKunjungan);

            // Only the first row of the procedure's result is returned; any further rows are
            // dropped, and an empty result gives null.
            var result = await connection.QueryFirstOrDefaultAsync<object>("SP_SATU_SEHAT_MEDICATION_REQUEST", parameters, commandType: CommandType.StoredProcedure);
            if (result == null)
            {
                return null;
            }
            else
            {
                return result;
            }
        }

        public async Task<bool> SendEncounterToSatuSehat(string caseId, string patientNik, string nakesNik, string type, string createBy)
        {
            // PostEncounterAsync takes (patientNik, caseId, createBy, nakesNik, type), so the
            // arguments are reordered here to match it.
            return await PostEncounterAsync(patientNik, caseId, createBy, nakesNik, type);
        }
        public async Task<object> GetEncounter(string patientNik, string kodeKunjungan, string type)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@patientNik", patientNik);
            parameters.Add("@caseId", kodeKunjungan);
            parameters.Add("@type", type);

            // PostEncounterAsync reads this row's columns by name: codeClass, displayClass,
            // locationId, ruangan, status, the participant code and display, and the statusHistory
            // dates. An empty result yields null.
            var result = await connection.QueryFirstOrDefaultAsync<object>("SP_SATU_SEHAT_ENCOUNTER_CREATE", parameters, commandType: CommandType.StoredProcedure);
            if (result == null)
            {
                return null;
            }
            else
            {
                return result;
            }
        }
    }
}
