/*
 * Copies a patient NIK, a SatuSehat encounter id and a health-worker NIK onto a case's live
 * CaseRajal row, then inserts a "Proceeding" SatuSehatLog and clears the Case's UpdateStatusCode
 * flag. The three writes run in that order, each with its own SaveChangesAsync call. The method
 * returns true once all steps finish, and false on a blank caseId, a missing row or any exception.
 */
using CoreEntities;
using CoreEntities.Model;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace CoreRepositories.Services
{
    public partial class SatuSehatService : ISatuSehatService
    {
        // Stores patientNik, encounterSatuSehatId and nakesNik into CaseRajal
        public async Task<bool> StoreCaseSatuSehatDataAsync(string caseId, string patientNik, string encounterSatuSehatId, string nakesNik, string kategori, string createBy)
        {
            // A null, empty or whitespace caseId returns false before any database access.
            if (string.IsNullOrWhiteSpace(caseId))
                return false;

            try
            {
                // The test IsDeleted != true also matches rows whose flag is null, so those rows
                // count as live.
                var rajal = await dbTaltenexContext.CaseRajals
                    .FirstOrDefaultAsync(x => x.CaseId == caseId && x.IsDeleted != true);

                // If no live row is found, only a warning is logged and nothing is written.
                if (rajal == null)
                {
                    logger.LogWarning("SatuSehatService: CaseRajal not found for caseId={CaseId}", caseId);
                    return false;
                }

                // update fields
                rajal.IdSsNikPasien = patientNik;
                rajal.IdSsEncounter = encounterSatuSehatId;
                rajal.IdSsNikDokter = nakesNik;
                rajal.UpdateTime = DateTime.Now;
                rajal.UpdateBy = createBy;

                dbTaltenexContext.CaseRajals.Update(rajal);
                // This first save stores the identifier fields before the log is built.
                await dbTaltenexContext.SaveChangesAsync();

                // insert proceeding log
                var caseData = await dbTaltenexContext.Cases
                    .FirstOrDefaultAsync(x => x.CaseId == caseId);

                // If no Case row exists, caseData is null and the log is still inserted with a
                // null JwtId.
                var log = new SatuSehatLog
                {
                    CaseId = caseId,
                    CreateBy = createBy,
                    IdSsEncounter = encounterSatuSehatId,
                    IdSsNikDokter = nakesNik,
                    IdSsNikPasien = patientNik,
                    status = "Proceeding",
                    createTime = DateTime.Now,
                    JwtId = caseData?.JwtId
                };

                dbTaltenexContext.SatuSehatLogs.Add(log);
                await dbTaltenexContext.SaveChangesAsync();

                // update Case status code flag
                var updCase = await dbTaltenexContext.Cases.FirstOrDefaultAsync(x => x.CaseId == caseId);
                // A missing Case row skips the flag reset but still leads to a true result.
                if (updCase != null)
                {
                    updCase.UpdateStatusCode = false; 
                    dbTaltenexContext.Cases.Update(updCase);
                    await dbTaltenexContext.SaveChangesAsync();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Writes already saved by earlier SaveChangesAsync calls stay stored when a later
                // step throws.
                logger.LogError(ex, "StoreCaseSatuSehatDataAsync error for caseId={CaseId}", caseId);
                return false;
            }
        }
    }
}
