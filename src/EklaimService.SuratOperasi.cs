using CoreEntities.Tool;
using CoreRepositories.Interfacases;
using Dapper;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Security.Policy;
using Font = iTextSharp.text.Font;

namespace CoreRepositories.Services
{
    public partial class EklaimService : IEklaimService
    {
        public async Task<(MemoryStream memoryStream, String jenisOperasi, String doctorName, String doctorSip, String kesimpulan)> CetakSuratOperasi(String caseId, String? sign = "N")
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                Document document = new Document(PageSize.A4, 36, 36, 36, 36);
                PdfWriter writer = PdfWriter.GetInstance(document, ms);
                writer.CloseStream = false;
                document.Open();

                Font headerFont = FontFactory.GetFont("Helvetica-Bold", 11);
                Font sectionTitleFont = FontFactory.GetFont("Helvetica-Bold", 9);
                Font fontNormal = FontFactory.GetFont("Helvetica", 9);
                Font footerFont = FontFactory.GetFont("Helvetica", 7);


                PdfPTable headerTable = new PdfPTable(2);
                headerTable.WidthPercentage = 100;
                headerTable.DefaultCell.Border = 0;
                headerTable.SetWidths(new float[] { 1.3f, 3f });

                PdfPCell leftCell = new PdfPCell { Border = 0, HorizontalAlignment = Element.ALIGN_LEFT };
                var path = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathLogoHeader, eklaimSetting.Value.LogoHeader);
                if (File.Exists(path))
                {
                    Image logo = Image.GetInstance(path);
                    logo.ScaleToFit(140, 140);
                    logo.SetAbsolutePosition(50, document.PageSize.Height - 80);
                    leftCell.AddElement(logo);
                }
                headerTable.AddCell(leftCell);

                PdfPCell rightCell = new PdfPCell { Border = 0 };
                rightCell.AddElement(new Paragraph(eklaimSetting.Value.CompanyHeader, headerFont));
                rightCell.AddElement(new Paragraph(projectSetting.Value.Address, fontNormal));
                rightCell.AddElement(new Paragraph("Telp: " + projectSetting.Value.Telp, fontNormal));
                headerTable.AddCell(rightCell);

                document.Add(headerTable);
                document.Add(new Paragraph(new string('.', 209), fontNormal));

                dynamic mainQuery = await GetCaseId(caseId);
                dynamic mainOperasiQuery = await GetOperasi(caseId); ;

                if (mainOperasiQuery == null)
                {
                    throw new Exception("Data Operasi Not Found");
                }

                PdfPTable pasienTable = new PdfPTable(1);
                pasienTable.WidthPercentage = 100;
                pasienTable.SetWidths(new float[] { 2.5f });


                PdfPCell pasienCells = new PdfPCell { Border = 0 };


                PdfPTable patientTable = new PdfPTable(2);
                patientTable.WidthPercentage = 100;
                patientTable.DefaultCell.Border = 0;
                patientTable.SetWidths(new float[] { 3f, 7 });
                
                var gender = mainQuery.jk?.ToString() == "L" ? "Laki-laki" : "Perempuan";
                AddRow("Nama", mainQuery.Description?.ToString(), ref patientTable);
                AddRow("No.MR", mainQuery.PatientCode?.ToString(), ref patientTable);
                AddRow("Tgl Operasi", mainOperasiQuery?.tanggalOperasi?.ToString(), ref patientTable);
                AddRow("Tgl Lahir", String.Format("{0} / {1} th", mainQuery.tgl?.ToString(), mainQuery.UMUR?.ToString()), ref patientTable);
                AddRow("Jenis Kelamin", gender, ref patientTable);
                AddRow("Alamat", mainQuery.alamat?.ToString(), ref patientTable);
                AddRow("No.Telp", mainQuery.noTelp?.ToString(), ref patientTable);

                pasienCells.AddElement(patientTable);
                pasienTable.AddCell(pasienCells);

                document.Add(pasienTable);
                document.Add(new Paragraph(new string('.', 209), fontNormal));


                Paragraph Title = new Paragraph("LAPORAN OPERASI", sectionTitleFont);
                Title.Alignment = Element.ALIGN_CENTER;
                Title.SpacingAfter = 10f;
                document.Add(Title);

                PdfPTable dataTable = new PdfPTable(2);
                dataTable.WidthPercentage = 100;
                dataTable.DefaultCell.Border = 0;
                dataTable.SetWidths(new float[] { 3, 7 });

                var queryOperasi = await GetDoctorByDoctorId(mainOperasiQuery?.dokterTtd?.ToString());

                AddRow("Tanggal", mainOperasiQuery?.tanggal?.ToString(), ref dataTable);
                AddRow("Estimasi Operasi", mainOperasiQuery?.estimasi?.ToString(), ref dataTable);
                AddRow("Diagnosa", mainOperasiQuery?.diagnosa?.ToString(), ref dataTable);
                AddRow("Tanggal Selesai", mainOperasiQuery?.tanggalSelesai?.ToString(), ref dataTable);
                AddRow("Jenis Operasi", mainOperasiQuery?.jenisOperasi?.ToString(), ref dataTable);
                AddRow("Team Pelaksana", mainOperasiQuery?.teamPelaksana?.ToString(), ref dataTable);

                AddRow("Kesimpulan", "", ref dataTable);

                document.Add(dataTable);
                document.Add(new Paragraph("\n\n"));



                foreach (var paragraph in ((string)Helper.CleanHtml(mainOperasiQuery?.kesimpulan?.ToString())).Split('\n'))
                {
                    document.Add(new Paragraph(paragraph.Trim(), fontNormal) { SpacingAfter = 4 });
                }

                document.Add(Chunk.NEWLINE);

                var signeTable = new PdfPTable(2);
                signeTable.WidthPercentage = 100;
                signeTable.SetWidths(new float[] { 1, 1 });

                var leftSigne = new PdfPCell { Border = 0 };
                leftSigne.AddElement(new Paragraph("", fontNormal));
                leftSigne.AddElement(new Paragraph("", sectionTitleFont));
                signeTable.AddCell(leftSigne);

                var rightSigne = new PdfPCell { Border = 0 };
                var date = mainOperasiQuery?.tanggal?.ToString() == null ? "" : DateTime.Parse(mainOperasiQuery?.tanggal?.ToString()).ToString("MM/d/yyyy");
                rightSigne.AddElement(new Paragraph($"{eklaimSetting.Value.SignCity}, {date}", fontNormal));
                rightSigne.AddElement(new Paragraph("\n"));
                var path_ttd = Path.Combine(_env.WebRootPath, "layout/assets", eklaimSetting.Value.PathDoctorSign, $"{queryOperasi?.DoctorID?.ToString()}.png");
                var dataQuerySipDigital = $"{eklaimSetting.Value.QrValueDigitalSign}\n{queryOperasi?.FirstName?.ToString()}\nNo. SIP : {queryOperasi?.NoSIP?.ToString()}";
                var dataQuerySipDigitalResult = false;

                if (sign == "Y")
                {
                    var fonts = new Font(footerFont.BaseFont, footerFont.Size, footerFont.Style, BaseColor.WHITE);
                    Paragraph para = new Paragraph("#FIND", fonts) { Alignment = Element.ALIGN_CENTER, SpacingBefore = 20, SpacingAfter = 20 };
                    rightSigne.AddElement(para);
                }
                else if (sign == "QR")
                {
                    var qr_code = CreateQrCode(dataQuerySipDigital,writer);
                    Image img = Image.GetInstance(qr_code);
                    img.ScaleToFit(70, 70);
                    rightSigne.AddElement(img);
                }
                else
                {
                    if (File.Exists(path_ttd))
                    {
                        dataQuerySipDigitalResult = true;
                        Image img = Image.GetInstance(path_ttd);
                        img.ScaleToFit(70, 70);
                        rightSigne.AddElement(img);
                    }
                }

                if (dataQuerySipDigitalResult)
                {
                    rightSigne.AddElement(new Paragraph(queryOperasi?.FirstName, sectionTitleFont));
                    rightSigne.AddElement(new Paragraph($"No.SIP : {queryOperasi?.NoSIP}", fontNormal));
                }
                else
                {
                    rightSigne.AddElement(new Paragraph(queryOperasi?.FirstName, sectionTitleFont));

                }

                signeTable.AddCell(rightSigne);
                document.Add(signeTable);

                document.Close();

                ms.Position = 0;


                if (sign != "Y")
                {
                    return (ms, String.Empty, String.Empty, String.Empty, String.Empty);
                }

                var keywordSign = (string)queryOperasi?.KeywordSign;
                var emailSign = (string)queryOperasi?.EmailSign;
                var pinSign = (string)queryOperasi?.PinSign;

                var newMemoryStream = EklaimService.CreateAbsoluteObject(ms, writer, "#FIND", keywordSign);

                return (newMemoryStream, dataQuerySipDigital, keywordSign, emailSign, pinSign);
            }
            catch (Exception e)
            {
                logger.LogError(e, $"Cetak Operasi Error {caseId}", e.Message);
                return (null, null, null, null, null);
            }
        }
    }
}
