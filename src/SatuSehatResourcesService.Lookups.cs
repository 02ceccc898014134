/*
 * Holds the service's shared state and its read-only lookups against the Satu Sehat FHIR API. The
 * constructor creates one database connection from the context, and every Dapper query of the
 * instance reuses it. Each lookup builds a relative FHIR URL, sends it through the curl service as
 * a GET and parses the reply into a dynamic object. It throws ArgumentException on a null reply or
 * a reported total of 0. SendRequestOrganization_Asyc posts any resource to the endpoint named by
 * its own resourceType.
 */
using System;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CoreEntities.DBContext;
using CoreEntities.DTO;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire.Common;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace CoreRepositories.Services
{
    public partial class SatuSehatResourcesService : ISatuSehatResourcesService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        /// <summary>
        /// Created once in the constructor and shared by every stored-procedure call and update of
        /// this instance.
        /// </summary>
        System.Data.IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly IOptions<SatuSehatSettings> satuSehatSetting;
        private readonly ICurlService curlService;       
        private readonly ICoreService coreService;

        private readonly Microsoft.Extensions.Logging.ILogger<SatuSehatResourcesService> logger;
        private readonly IOptions<SatuSehatSettingUISettings> setting;

        public SatuSehatResourcesService(DBTaltenexContext _dbTaltenexContext, HttpClient _httpClient, IOptions<SatuSehatSettings> _satuSehatSetting, Microsoft.Extensions.Logging.ILogger<SatuSehatResourcesService> _logger, ICurlService _curlService, ICoreService _coreService, IOptions<SatuSehatSettingUISettings> _setting)
        {
            this.dbTaltenexContext = _dbTaltenexContext;
            this.connection = dbTaltenexContext.CreateConnection();
            this.httpClient = _httpClient;
            this.satuSehatSetting = _satuSehatSetting;
            this.logger = _logger;
            this.curlService = _curlService;
            this.coreService = _coreService;
            setting = _setting;
        }

        public async Task<dynamic> GetPatientByNik(string nik)
        {
            // The NIK goes into a FHIR token search as system and value joined by a pipe. It is
            // inserted as given, with no URL encoding.
            string url = $"Patient?identifier=https://fhir.kemkes.go.id/id/nik|{nik}";
            string moduleName = nameof(SatuSehatResourcesService);
            string response = await curlService.SendRequest(String.Empty, url, moduleName, "GET");

            if (response == null)
            {
                throw new ArgumentException("Failed to get response");
            }

            dynamic responseData = JsonConvert.DeserializeObject<dynamic>(response);
            // A search bundle reporting total 0 becomes an exception, so callers can index
            // entry[0] once this returns.
            if (responseData.total == 0)
            {
                throw new ArgumentException("Data NIK Pasien Tidak Ditemukan pada server Satusehat");
            }

            return responseData;
        }

        public async Task<dynamic> GetPractitionerByNik(string nik)
        {
            string url = $"Practitioner?identifier=https://fhir.kemkes.go.id/id/nik|{nik}";
            string moduleName = nameof(SatuSehatResourcesService);
            string response = await curlService.SendRequest(String.Empty, url, moduleName, "GET");

            if (response == null)
            {
                throw new ArgumentException("Failed to get response");
            }

            dynamic responseData = JsonConvert.DeserializeObject<dynamic>(response);

            if (responseData.total == 0)
            {
                throw new ArgumentException("Data NIK Nakes Tidak Ditemukan pada server Satusehat");
            }
            return responseData;
        }

        public async Task<dynamic> GetLocationByOrgId(string orgId)
        {
            // Searches Locations by owning organization and returns the whole search bundle; the
            // same null and zero-total rules apply.
            string url = $"Location?organization={orgId}";
            string moduleName = nameof(SatuSehatResourcesService);
            string response = await curlService.SendRequest(String.Empty, url, moduleName, "GET");

            if (response == null)
            {
                throw new ArgumentException("Failed to get response");
            }

            dynamic responseData = JsonConvert.DeserializeObject<dynamic>(response);

            if (responseData.total == 0)
            {
                throw new ArgumentException("Data Lokasi Tidak Ditemukan pada server Satusehat");
            }

            return responseData;
        }

        public async Task<dynamic> GetLocationById(string Id)
        {
            // Reads one Location by id instead of searching and returns the reply whole.
            // PostEncounterAsync takes id and name from it.
            string url = $"Location/{Id}";
            string moduleName = nameof(SatuSehatResourcesService);
            string response = await curlService.SendRequest(String.Empty, url, moduleName, "GET");

            if (response == null)
            {
                throw new ArgumentException("Failed to get response");
            }

            dynamic responseData = JsonConvert.DeserializeObject<dynamic>(response);

            if (responseData.total == 0)
            {
                throw new ArgumentException("Data Lokasi Tidak Ditemukan pada server Satusehat");
            }

            return responseData;
        }

        /// <summary>Posts a FHIR resource to the endpoint of its resourceType; answers its id, code, status and the raw answer.</summary>
        public async Task<SatuSehatResourceResponse> SendRequestOrganization_Asyc(string requestJson)
        {
            // Only resourceType is read from the request, and it becomes the endpoint: a body
            // starting {"resourceType":"Condition" is posted to Condition.
            dynamic resource = JsonConvert.DeserializeObject<dynamic>(requestJson);
            string resourceType = resource.resourceType;
            string response = await curlService.SendRequest(requestJson, resourceType, nameof(SendRequestOrganization_Asyc), "POST");

            if (response == null)
            {
                throw new ArgumentException("Failed to get response");
            }

            dynamic responseData = JsonConvert.DeserializeObject<dynamic>(response);
            // Null-conditional access leaves both KFA fields null when the reply has no code or
            // coding. id and status are copied as returned, and the raw reply text is kept in
            // ResponseMessage.
            return new SatuSehatResourceResponse
            {
                ConditionId = responseData.id,
                KfaIdentificationCode = responseData.code?.coding?[0]?.code,
                KfaDisplay = responseData.code?.coding?[0]?.display,
                StatusCode = responseData.status,
                ResponseMessage = response
            };
        }
    }
}
