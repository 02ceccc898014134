using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Http;

namespace CoreRepositories.Repositories
{
    public static class WebPathCombine
    {
        private static readonly HttpClient http = new HttpClient();

        /// <summary>Loads the PDF at a web path (an absolute URL, or a path on the site of the current request); no stream when it is not there.</summary>
        public static async Task<(MemoryStream stream, PdfWriter writer)> GetPDFFromWebPath(IHttpContextAccessor httpContextAccessor, string path)
        {
            var request = httpContextAccessor.HttpContext?.Request;
            var url = Uri.IsWellFormedUriString(path, UriKind.Absolute) ? path : $"{request?.Scheme}://{request?.Host}{request?.PathBase}/{path?.TrimStart('/')}";
            var answer = await http.GetAsync(url);
            return (answer.IsSuccessStatusCode ? new MemoryStream(await answer.Content.ReadAsByteArrayAsync()) : null, null);
        }
    }
}
