using Newtonsoft.Json.Linq;

namespace CoreRepositories.Repositories
{
    /// <summary>Client of the anamnesis service, which renders the medical resumes of a case as PDF and answers their web path.</summary>
    public class AnamnesisHttpClient
    {
        /// <summary>Base URL of the anamnesis service (setting UrlSetting:Anamnesis, set by the registration).</summary>
        public static string BaseUrl { get; set; }

        private static readonly HttpClient http = new HttpClient();

        /// <summary>When the resume fetched last was signed.</summary>
        public string dateTimeSigned { get; private set; }

        public Task<string> GetCaseAnamnesisResumeJalanPatient(int caseId) => GetResume($"cases/{caseId}/resume-jalan/patient");

        public Task<string> GetCaseAnamnesisResumeJalanSigned(int caseId) => GetResume($"cases/{caseId}/resume-jalan/signed");

        public Task<string> GetCaseAnamnesisResumeInapPatient(int caseId) => GetResume($"cases/{caseId}/resume-inap/patient");

        private async Task<string> GetResume(string path)
        {
            var answer = JObject.Parse(await http.GetStringAsync(BaseUrl.TrimEnd('/') + "/" + path));
            dateTimeSigned = (string)answer["dateTimeSigned"];
            return (string)answer["path"];
        }
    }
}
