/*
 * Runs stage-one grouping for one visit. It stores the diagnosis and procedure strings locally,
 * sends them to the grouper service and asks it to group the SEP. It then saves the returned CBG
 * code, description, tariff and any special CMG options into bpjs_charge. Each remote call goes
 * through InacbgRequest, and the chain stops with false at the first reply whose metadata code is
 * not 200. Exceptions are logged and also turned into false, so database writes made before a
 * failure stay in place.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        public async Task<bool> Grouping1(string noSep, string noKunjungan, string diagnosa, string prosedur)
        {
            try
            {
                // The local ResumeINACBG row is updated before any remote call, so it changes even
                // when the service later rejects the codes.
                await UpdateInacbgDiagPro(noKunjungan, diagnosa, prosedur);

                JObject paramRequestDiagnose = new JObject
                {
                    {"metadata", new JObject {
                        {"method", "inacbg_diagnosa_set"},
                        {"nomor_sep",  noSep },
                    }},
                    {"data", new JObject {
                        {"diagnosa", diagnosa},
                    }}
                };

                JObject paramRequestProcedureSet = new JObject
                {
                    { "metadata", new JObject {
                        {"method", "inacbg_procedure_set"},
                        {"nomor_sep",  noSep },
                    }},
                    {"data", new JObject {
                        {"procedure", prosedur},
                    }}
                };

                // Unlike the two setter requests, the grouper request puts the SEP number under
                // data, not metadata, and asks for stage 1 of the inacbg grouper.
                JObject paramRequest = new JObject
                {
                    { "metadata", new JObject {
                        {"method", "grouper"},
                        {"stage", "1"},
                        {"grouper", "inacbg"},
                    }},
                    {"data", new JObject {
                        {"nomor_sep", noSep},
                    }}
                };

                // The diagnoses must be accepted first. The procedure call is skipped for a null
                // or empty procedure string, and grouping runs only after the setters that ran
                // have returned 200.
                var resultDiagnose = await InacbgRequest(paramRequestDiagnose);

                if (resultDiagnose.metadata.code != 200)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(prosedur))
                {
                    var resultProcedure = await InacbgRequest(paramRequestProcedureSet);
                    if (resultProcedure.metadata.code != 200)
                    {
                        return false;
                    }
                }
                var resp = await InacbgRequest(paramRequest);
                if (resp.metadata.code == 200)
                {
                    // The dynamic JToken values are cast to string. If the cbg object is missing,
                    // member access throws, and the catch below reports this as a failed grouping.
                    string cbg = (string)resp.response_inacbg.cbg.code;
                    string description = (string)resp.response_inacbg.cbg.description;
                    // Both tariff values come from response_inacbg.tariff. Each falls back to 0
                    // when response_inacbg or its tariff is missing.
                    decimal tariffLower = resp.response_inacbg?.tariff != null ? resp.response_inacbg.tariff : 0;
                    decimal tariffUpper = resp.response_inacbg?.tariff != null ? resp.response_inacbg.tariff : 0;
                    // This upsert stores the CBG result together with the diagnosis and procedure
                    // strings sent above.
                    await UpdateBpjsChargeAsync(noKunjungan, cbg, description, tariffLower, tariffUpper, diagnosa, prosedur);

                    if (resp?.special_cmg_option != null)
                    {
                        string codeProcedure = string.Empty;
                        string descProcedure = string.Empty;
                        string codeProstesis = string.Empty;
                        string descProstesis = string.Empty;
                        string codeInvestigation = string.Empty;
                        string descInvestigation = string.Empty;
                        string codeDrug = string.Empty;
                        string descDrug = string.Empty;
                        // Each option goes into a group by a case-insensitive substring match on
                        // its type, so a type with more than one keyword counts in each matching
                        // group. Within a group, codes and descriptions are joined with '#'; for
                        // example, procedure codes A then B give A#B.
                        foreach (var item in resp.special_cmg_option)
                        {
                            if (item.type.ToString().ToLower().Contains("procedure"))
                            {
                                codeProcedure += !string.IsNullOrEmpty(codeProcedure) ? $"#{item.code.ToString()}" : item.code.ToString();
                                descProcedure += !string.IsNullOrEmpty(descProcedure) ? $"#{item.description.ToString()}" : item.description.ToString();
                            }

                            if (item.type.ToString().ToLower().Contains("prosthesis"))
                            {
                                codeProstesis += !string.IsNullOrEmpty(codeProstesis) ? $"#{item.code.ToString()}" : item.code.ToString();
                                descProstesis += !string.IsNullOrEmpty(descProstesis) ? $"#{item.description.ToString()}" : item.description.ToString();
                            }

                            if (item.type.ToString().ToLower().Contains("investigation"))
                            {
                                codeInvestigation += !string.IsNullOrEmpty(codeInvestigation) ? $"#{item.code.ToString()}" : item.code.ToString();
                                descInvestigation += !string.IsNullOrEmpty(descInvestigation) ? $"#{item.description.ToString()}" : item.description.ToString();
                            }

                            if (item.type.ToString().ToLower().Contains("drug"))
                            {
                                codeDrug += !string.IsNullOrEmpty(codeDrug) ? $"#{item.code.ToString()}" : item.code.ToString();
                                descDrug += !string.IsNullOrEmpty(descDrug) ? $"#{item.description.ToString()}" : item.description.ToString();
                            }
                        }

                        // All four groups are written, even empty ones, so a type that does not
                        // appear in this reply replaces any earlier value with an empty string.
                        // This only happens when special_cmg_option is present.
                        await UpdateSpecialCmg(noKunjungan, codeProcedure, descProcedure, "procedure");
                        await UpdateSpecialCmg(noKunjungan, codeProstesis, descProstesis, "prosthesis");
                        await UpdateSpecialCmg(noKunjungan, codeInvestigation, descInvestigation, "investigation");
                        await UpdateSpecialCmg(noKunjungan, codeDrug, descDrug, "drug");
                    }

                    return true;
                }

                // A grouper reply other than 200 returns false. By then ResumeINACBG has been
                // updated but bpjs_charge has not.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including a signature mismatch or a missing response field, is
                // logged with its message and ends as false.
                logger.LogError(ex, $"[Eklaim.Grouping1] Error {ex.Message}");
                return false;
            }
        }
    }
}
