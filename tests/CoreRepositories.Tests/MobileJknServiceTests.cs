/*
 * Exercises the Mobile JKN service used for queue requests: credential checks, queue numbers and
 * quota limits, status and remaining wait, cancellation and patient registration. Booking tests
 * create a poli under a fresh code in the shared database, then book through Request with card
 * numbers such as "0001", so queue numbers and quotas depend only on that test's bookings. Unlike
 * the hospital service, status comes back as a list per poli and date, and the remaining wait is
 * looked up by card, poli and date rather than by booking code.
 */
using CoreEntities.DTO.MobielJkn;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class MobileJknServiceTests
    {
        private const string Tanggal = "2030-01-15";
        private readonly ServicesFixture fixture;

        public MobileJknServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>A poli with one doctor's schedule; returns its code.</summary>
        private async Task<string> Poli(int kuota = 5, int kuotaNonJkn = 5)
        {
            var poli = ServicesFixture.Id();
            await fixture.Execute("insert into Antrian (KodePoli, NamaPoli, KodeDokter, NamaDokter, JamPraktek, Kuota, KuotaNonJkn) values (@poli, 'Poli Anak', '101', 'dr. Budi', '08:00-12:00', @kuota, @kuotaNonJkn)",
                new { poli, kuota, kuotaNonJkn });
            return poli;
        }

        /// <summary>
        /// Every request books doctor 101 in the 08:00-12:00 slot inserted by Poli; the card number
        /// varies the NIK and medical record number.
        /// </summary>
        private static JknRequest Request(string poli, string kartu) => new JknRequest
        {
            nomorkartu = kartu, nik = "3201" + kartu, kodepoli = poli, tanggalperiksa = Tanggal, kodedokter = 101, jampraktek = "08:00-12:00", norm = "RM" + kartu, nohp = "0812", keluhan = "demam"
        };

        [Fact]
        public async Task GetCredentialMobileJkn_ChecksUsernameAndPassword()
        {
            var database = ServicesFixture.NewDatabase();
            await fixture.Execute("insert into BPJS_ID (XUsername, XPassword) values ('rs', 'rahasia')", null, database);
            var service = fixture.Services(true, database).GetRequiredService<IMobileJknService>();

            // A correct pair returns the stored row; a wrong password throws ArgumentException
            // with the message checked below.
            Assert.Equal("rs", (await service.GetCredentialMobileJkn("rs", "rahasia")).XUsername);
            var error = await Assert.ThrowsAsync<ArgumentException>(() => service.GetCredentialMobileJkn("rs", "salah"));
            Assert.Equal("Incorrect Credential", error.Message);
        }

        [Fact]
        public async Task CreateTakeAntrean_GivesTheNextNumberOfThePoli()
        {
            var poli = await Poli();
            var service = fixture.Service<IMobileJknService>();

            var first = await service.CreateTakeAntrean(Request(poli, "0001"));
            var second = await service.CreateTakeAntrean(Request(poli, "0002"));

            Assert.Equal(1, first.angkaantrean);
            // The queue number is the upper-cased poli code, a dash and the running number, so the
            // second booking gets "-2".
            Assert.Equal(poli.ToUpper() + "-2", second.nomorantrean);
            Assert.Equal("RM0002", second.norm);
            // Two of the five JKN slots are taken, leaving 3.
            Assert.Equal(("Poli Anak", "dr. Budi", 5, 3), (second.namapoli, second.namadokter, second.kuotajkn, second.sisakuotajkn));
            // The second patient is estimated at 08:10 UTC on the examination day, ten minutes
            // after the 08:00 start of practice.
            Assert.Equal(new DateTimeOffset(2030, 1, 15, 8, 10, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), second.estimasidilayani);
            Assert.NotEqual(first.kodebooking, second.kodebooking);
        }

        [Fact]
        public async Task CreateTakeAntrean_RefusesASecondBookingAndAFullQuota()
        {
            var poli = await Poli(kuota: 2);
            var service = fixture.Service<IMobileJknService>();
            await service.CreateTakeAntrean(Request(poli, "0001"));

            // A card may book a poli only once for a date, and the error mentions "1 kali"; with
            // kuota 2 the second card fills the quota, so a third card is refused with a "Kuota
            // JKN" error.
            var twice = await Assert.ThrowsAnyAsync<Exception>(() => service.CreateTakeAntrean(Request(poli, "0001")));
            await service.CreateTakeAntrean(Request(poli, "0002"));
            var full = await Assert.ThrowsAnyAsync<Exception>(() => service.CreateTakeAntrean(Request(poli, "0003")));

            Assert.Contains("1 kali", twice.Message);
            Assert.Contains("Kuota JKN", full.Message);
            // For a poli with no schedule row no exception is raised; the response keeps the
            // kodebooking of a new JknResponse.
            Assert.Equal(new JknResponse().kodebooking, (await service.CreateTakeAntrean(Request(ServicesFixture.Id(), "0004"))).kodebooking);
        }

        [Fact]
        public async Task StatusAndSisaAntrean_CountTheBookings()
        {
            var poli = await Poli(kuota: 4);
            var service = fixture.Service<IMobileJknService>();
            var first = await service.CreateTakeAntrean(Request(poli, "0001"));
            await service.CreateTakeAntrean(Request(poli, "0002"));

            var status = Assert.Single(await service.GetStatusAntrean(poli, Tanggal));
            var sisa = await service.GetSisaAntrean("0002", poli, Tanggal);

            // Nobody has been called yet, shown as "-"; both bookings still wait and 2 of the 4
            // JKN slots remain.
            Assert.Equal((2, 2, "-", 2, 4), (status.totalantrean, status.sisaantrean, status.antreanpanggil, status.sisakuotajkn, status.kuotajkn));
            // Card 0002 has one booking ahead of it, giving a wait of 600.
            Assert.Equal((1, 600), (sisa.sisaantrean, sisa.waktutunggu));
            Assert.Equal(4, await service.GetKuotaAntrian(poli));
            Assert.Equal(2, (await service.GetBpjsAntrianByKodePoliTanggalPeriksa(poli, Tanggal)).Count);
            var booking = await service.GetBpjsAntrianByNoKartuKodePoliTanggalPeriksa("0001", poli, Tanggal);
            // The typed lookup by card returns the date as midnight of the examination day; the
            // dynamic variant finds the same booking code.
            Assert.Equal((first.kodebooking, new DateTime(2030, 1, 15)), (booking.kodebooking, booking.TanggalPeriksa));
            Assert.Equal(first.kodebooking, (string)(await service.GetBpjsAntrianByNoKartuKodePoliTanggalPeriksaDynamic("0001", poli, Tanggal)).kodebooking);
        }

        [Fact]
        public async Task BatalAntrean_CancelsOnceAndFreesTheQuota()
        {
            var poli = await Poli();
            var service = fixture.Service<IMobileJknService>();
            await service.CreateTakeAntrean(Request(poli, "0001"));
            await service.CreateTakeAntrean(Request(poli, "0002"));

            // Cancelling succeeds once; a second call for the same card, poli and date returns
            // false.
            Assert.True(await service.BatalAntrean(Request(poli, "0001")));
            Assert.False(await service.BatalAntrean(Request(poli, "0001")));

            var status = Assert.Single(await service.GetStatusAntrean(poli, Tanggal));
            // The cancelled booking leaves the total and gives its slot back: 5 - 1 = 4.
            Assert.Equal((1, 4), (status.totalantrean, status.sisakuotajkn));
            Assert.Equal("0002", Assert.Single(await service.GetBpjsAntrianByKodePoliTanggalPeriksa(poli, Tanggal)).NomorKartu);
            // The lookup by card still returns the cancelled booking with isBatal set, while the
            // list by poli and date leaves it out.
            Assert.True((await service.GetBpjsAntrianByNoKartuKodePoliTanggalPeriksa("0001", poli, Tanggal)).isBatal);
            // Booking again after cancelling is allowed, and numbering carries on past both
            // earlier bookings, so the new one is 3.
            Assert.Equal(3, (await service.CreateTakeAntrean(Request(poli, "0001"))).angkaantrean);
        }

        [Fact]
        public async Task CreateNewPatient_RegistersThePatientOnce()
        {
            var kartu = ServicesFixture.Id();
            var service = fixture.Service<IMobileJknService>();
            var request = new JknPatienRequest { nomorkartu = kartu, nik = "3201" + kartu, nama = "Siti", jeniskelamin = "P", tanggallahir = "1990-05-01", alamat = "Jl. Mawar", rt = "1", rw = "2", namakel = "Cibodas", namakec = "Cibodas", namadati2 = "Tangerang", namaprop = "Banten" };

            Assert.True(await service.CreateNewPatient(request));
            // Registering the same card a second time returns false.
            Assert.False(await service.CreateNewPatient(request));

            var patient = await service.GetPatientByNoKartu(kartu);
            // tanggallahir is parsed into BirthDate; PatientCode is then used as the medical
            // record number for GetPatientByNoRm and as the patient of the case row.
            Assert.Equal(("Siti", new DateTime(1990, 5, 1)), (patient.FirstName, patient.BirthDate));
            Assert.Equal("3201" + kartu, (await service.GetPatientByNoRm(patient.PatientCode)).NIK);
            var caseId = ServicesFixture.Id();
            // The case row is inserted directly so that GetCasesByCaseId has one to read back.
            await fixture.Execute("insert into Cases ([Case ID], PatientCode) values (@caseId, @code)", new { caseId, code = patient.PatientCode });
            Assert.Equal(patient.PatientCode, (string)(await service.GetCasesByCaseId(caseId)).PatientCode);
        }
    }
}
