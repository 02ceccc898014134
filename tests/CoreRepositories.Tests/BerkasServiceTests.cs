/*
 * Tests the case-file service, covering four areas. The first is case listing with patient, id and
 * date filters plus paging. The second is merging uploaded PDFs into one file per case under the
 * web root's berkas folder. The third is the messages an upload returns when it cannot proceed,
 * and the fourth is document-signing summaries. Rows are seeded through fixture.Execute with fresh
 * ids and case numbers, so tests sharing the database don't see each other's data. Pdf, PdfText
 * and Number come from ServicesFixture through the static using.
 */
using CoreEntities.DTO;
using CoreRepositories.Interfacases;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

using static CoreRepositories.Tests.ServicesFixture;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class BerkasServiceTests
    {
        private readonly ServicesFixture fixture;

        public BerkasServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task GetAllCases_FiltersAndPages()
        {
            var patient = ServicesFixture.Id();
            // Three case ids are drawn up front, and their order relative to each other predicts
            // the sort results below.
            var ids = new[] { Number(), Number(), Number() };
            await fixture.Execute("insert into Patient (PatientCode) values (@patient)", new { patient });
            for (int i = 0; i < 3; i++)
            {
                // Intake dates are 1, 11 and 21 March 2024 (1 + 10 * i), so a 5–31 March filter
                // keeps only the second and third cases.
                await fixture.Execute("insert into Cases ([Case ID], PatientCode, Description, Class, [Doctor ID], [Intake Date], [Intake Time]) values (@id, @patient, 'Ani', 'VIP', 'D1', @date, '09:00')",
                    new { id = ids[i], patient, date = new DateTime(2024, 3, 1 + 10 * i) });
            }
            var berkas = fixture.Service<IBerkasService>();

            var inMarch = (List<dynamic>)await berkas.GetAllCases(null, patient, "2024-03-05", "2024-03-31");
            // The expected sequence is the two kept ids in descending order, so the listing must
            // sort by case id descending.
            Assert.Equal(ids.Skip(1).OrderDescending(), inMarch.Select(c => (string)c.caseId));
            var one = Assert.Single((List<dynamic>)await berkas.GetAllCases(ids[0], null, null, null));
            Assert.Equal("09:00", (string)one.jamMasuk);

            // With three rows and a page size of 2, page 2 holds one row. The total still counts
            // all three, and the single row there must be the highest of the three ids.
            var (rows, total) = ((List<dynamic>, int))await berkas.GetAllCasesPagination(null, patient, page: 2, pageSize: 2);
            Assert.Equal(3, total);
            Assert.Equal(ids.Order().Last(), (string)Assert.Single(rows).caseId);
        }

        [Fact]
        public async Task UploadProcess_MergesThePdfs()
        {
            var caseId = Number();
            var files = new FormFileCollection { Pdf("resume.pdf", "Resume Medis"), Pdf("lab.pdf", "Hasil Laboratorium") };

            Assert.Equal("SUCCESS", await fixture.Service<IBerkasService>().UploadProcess(files, caseId));

            using var merged = File.OpenRead(Path.Combine(fixture.WebRootPath, "berkas", caseId + ".pdf"));
            // The merged file's text must show both uploads in upload order, one per line.
            Assert.Equal(new[] { "Resume Medis", "Hasil Laboratorium" }, PdfText(merged).Split("\n"));
        }

        [Fact]
        public async Task UploadProcess_WithoutFilesOrPath_SaysWhy()
        {
            var services = fixture.Services();
            // The options change applies only to this provider; the later call goes back to
            // fixture.Service, whose upload path is still set, to reach the next message.
            services.GetRequiredService<IOptions<ProjectSettings>>().Value.BerkasUploadPath = "";
            var berkas = services.GetRequiredService<IBerkasService>();

            // The empty-collection message is returned even though the path is also blank, so the
            // file check comes first.
            Assert.Equal("Silakan pilih file PDF terlebih dahulu", await berkas.UploadProcess(new FormFileCollection(), "1"));
            Assert.Equal("Path Berkas Upload Not Set", await berkas.UploadProcess(new FormFileCollection { Pdf("a.pdf", "A") }, "1"));

            var caseId = Number();
            // A .txt name is expected to be skipped, leaving nothing to merge, and the next line
            // checks that no merged file was written for the case.
            Assert.Equal("Tidak ada file PDF yang valid untuk digabungkan", await fixture.Service<IBerkasService>().UploadProcess(new FormFileCollection { Pdf("catatan.txt", "A") }, caseId));
            Assert.False(File.Exists(Path.Combine(fixture.WebRootPath, "berkas", caseId + ".pdf")));
        }

        [Fact]
        public async Task GetDocumentSign_SummarisesAndListsResumeSignings()
        {
            var caseId = Number();
            // This inserts two RESUME rows and one RUJUKAN row. The summary must yield one row,
            // the SIGNED one from 16 March, which is the later of the two resume rows.
            await fixture.Execute(@"insert into DocumentSign (caseId, status, [desc], flag, createDate) values
                (@caseId, 'PENDING', 'Resume medis', 'RESUME', '2024-03-15 09:00:00'),
                (@caseId, 'SIGNED', 'Resume medis', 'RESUME', '2024-03-16 10:00:00'),
                (@caseId, 'PENDING', 'Surat rujukan', 'RUJUKAN', '2024-03-17 10:00:00')", new { caseId });
            var berkas = fixture.Service<IBerkasService>();

            var summary = Assert.Single((List<dynamic>)await berkas.GetDocumentSign(caseId, "2024-03-01", "2024-03-31"));
            Assert.Equal("SIGNED", (string)summary.status);
            Assert.Equal("Resume medis", (string)summary.deskripsi);

            // Detail returns only the resume rows, with the 16 March SIGNED row before the 15
            // March PENDING one. Passing a status narrows the list to the single PENDING row.
            Assert.Equal(new[] { "SIGNED", "PENDING" }, ((List<dynamic>)await berkas.GetDocumentSignDetail(caseId)).Select(d => (string)d.status));
            Assert.Single((List<dynamic>)await berkas.GetDocumentSignDetail(caseId, "PENDING"));
        }
    }
}
