/*
 * Registers a room, identified by its activity class, as a FHIR Location resource with the
 * SatuSehat service, then stores the returned location id on the matching Category row.
 * SendRoomLocation loads the room through coreService and rejects rooms that already hold a
 * location id. It builds the Location JSON from the organization credential, posts it through
 * curlService, logs the outcome with CreateSatuSehatLog and, on success, updates the database
 * through the shared connection. The caller gets an exception when the room is already registered
 * or no response arrives, false when the response lacks a status, and true otherwise.
 */
using System;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreRepositories.Services;

public partial class SatuSehatResourcesService : ISatuSehatResourcesService
{
    public async Task<bool> SendRoomLocation(string activityClass, string createBy)
    {
        string Endpoint = "Location/";
        // nameof on the class yields "SatuSehatResourcesService", so that is the text passed to
        // SendRequest as the method name.
        string CurrentMethodName = nameof(SatuSehatResourcesService);

        var current = await coreService.GetRuanganByActivityClass(activityClass);
        // A non-empty SatuSehatLocationId means the room was registered before, so no second
        // Location is posted for it.
        if (!string.IsNullOrEmpty(current.SatuSehatLocationId))
        {
            throw new ArgumentException("Ruangan sudah terdaftar satu sehat");
        }

        var credential = await coreService.GetCredentialSatuSehat(false);

        var organizationId = credential.OrganizationId;
        // Rooms whose name contains "ruang" in any case keep that name, and others get a "Ruang "
        // prefix: "ICU" becomes "Ruang ICU", while "Ruang Anak" stays unchanged. The description
        // and the physicalType display follow the same rule. Longitude and latitude are parsed
        // with the invariant culture, so "106.8" reads the same on any server locale, and an
        // unparsable value throws before any request is sent.
        dynamic resource = new JObject
        {
            ["resourceType"] = "Location",
            ["identifier"] = new JArray{
                new JObject
                {
                    // The identifier system embeds the organization id and the value is the
                    // activity class, so the identifier is scoped per organization.
                    ["system"] = $"http://sys-ids.kemkes.go.id/location/{organizationId}",
                    ["value"] = activityClass
                }
            },
            ["status"] = "active",
            ["name"] = activityClass.ToLower().Contains("ruang") ? activityClass : $"Ruang {activityClass}",
            ["description"] = activityClass.ToLower().Contains("ruang") ? $"{activityClass}, {credential.AddressLine}" : $"Ruang {activityClass}, {credential.AddressLine}",
            ["mode"] = "instance",
            ["telecom"] = null,
            ["address"] = new JObject
            {
                ["use"] = "work",
                ["line"] = new JArray { credential.AddressLine },
                ["city"] = credential.City,
                ["postalCode"] = credential.PostalCode.ToString(),
                ["country"] = credential.Country,
                ["extension"] = new JArray{
                    new JObject{
                        ["url"] = "https://fhir.kemkes.go.id/r4/StructureDefinition/administrativeCode",
                        ["extension"] = new JArray
                        {
                            new JObject{
                                ["url"] = "province",
                                ["valueCode"] = credential.ProvincyCode.ToString()??""
                            },new JObject{
                                ["url"] = "city",
                                ["valueCode"] = credential.CityCode??""
                            },new JObject{
                                ["url"] = "district",
                                ["valueCode"] = credential.DistrictCode.ToString()??""
                            },new JObject{
                                ["url"] = "village",
                                ["valueCode"] = credential.VillageCode.ToString()??""
                            },
                        }
                    }
                }
            },
            ["physicalType"] = new JObject
            {
                ["coding"] = new JArray{
                    new JObject
                    {
                        // In the HL7 location-physical-type code system, "ro" marks the location
                        // as a room.
                        ["system"]="http://terminology.hl7.org/CodeSystem/location-physical-type",
                        ["code"]="ro",
                        ["display"]=activityClass.ToLower().Contains("ruang") ? activityClass : $"Ruang {activityClass}"
                    }
                }
            },
            ["position"] = new JObject
            {
                ["longitude"] = decimal.Parse(credential.Longitude, CultureInfo.InvariantCulture),
                ["latitude"] = decimal.Parse(credential.Latitude, CultureInfo.InvariantCulture),
                ["altitude"] = 0
            },
            ["managingOrganization"] = new JObject
            {
                ["reference"] = "Organization/" + organizationId
            }
        };

        var jsonBody = JsonConvert.SerializeObject(resource, Helper.CamelCaseSetting());

        string strresult = await curlService.SendRequest(jsonBody, Endpoint, CurrentMethodName, "POST");
        // A FAILED log row is written before throwing, so the failed attempt stays recorded.
        if (strresult == null)
        {
            await coreService.CreateSatuSehatLog("FAILED", Endpoint, "Room Location :" + activityClass, string.Empty, string.Empty, string.Empty, "location", string.Empty, string.Empty, createBy);
            throw new ArgumentException("Failed to get response");
        }

        // Reading a missing property from the parsed JObject gives null, so a response without
        // status or id leaves those strings null. A non-JSON response throws here.
        dynamic content = JsonConvert.DeserializeObject<dynamic>(strresult);
        string status = content.status;
        string locationId = content.id;
        // Success is judged only by a non-empty status field in the response body, and the
        // returned id goes into both the log and the database.
        if (!string.IsNullOrEmpty(status))
        {
            await coreService.CreateSatuSehatLog("SUCCESS", Endpoint, "Room Location :" + activityClass, string.Empty, string.Empty, string.Empty, "location", string.Empty, locationId, createBy);

            // Every Category row with this ActivityClass receives the new location id.
            var updateQuery = "UPDATE [Category] set [satuSehatLocationId] = @locationId where [ActivityClass] = @activityClass";
            var param = new DynamicParameters();
            param.Add("locationId", locationId, DbType.String);
            param.Add("activityClass", activityClass, DbType.String);
            await connection.ExecuteAsync(updateQuery, param);
            return true;
        }

        // The Category table is left unchanged, and the log row carries an empty location id.
        await coreService.CreateSatuSehatLog("FAILED", Endpoint, "Room Location :" + activityClass, string.Empty, string.Empty, string.Empty, "location", string.Empty, string.Empty, createBy);
        return false;
    }
}
