/*
 * Exercises the hospital-side Mobile JKN service: credential checks, taking a queue number,
 * reading queue status and remaining wait, checking in and cancelling, registering a patient,
 * listing surgery schedules and writing the BPJS request log. Most tests share the fixture's
 * default database and stay apart by making their poli code, card number or URL from
 * ServicesFixture.Id(). The credential and surgery tests seed a database of their own instead.
 * Booking tests create their poli first, then book through Request, which fills the booking fields
 * for one fixed date and doctor 202.
 */
using CoreEntities.DTO.MobielJkn;
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class MobileJknServiceHospitalTests
    {
        /// <summary>
        /// Every booking and status query in this class uses this examination date.
        /// </summary>
        private const string Tanggal = "2030-02-20";
        private readonly ServicesFixture fixture;

        public MobileJknServiceHospitalTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Adds one schedule row under a fresh poli code with a JKN quota of 3 and a non-JKN quota
        /// of 2, so the counts a test reads come only from its own bookings.
        /// </summary>
        private async Task<string> Poli()
        {
            var poli = ServicesFixture.Id();
            await fixture.Execute("insert into Antrian (KodePoli, NamaPoli, KodeDokter, NamaDokter, JamPraktek, Kuota, KuotaNonJkn) values (@poli, 'Poli Mata', '202', 'dr. Sari', '13:00-16:00', 3, 2)", new { poli });
            return poli;
        }

        /// <summary>
        /// The card number makes NIK, medical record number and referral number differ per patient;
        /// the doctor code and practice hours match the row inserted by Poli.
        /// </summary>
        private static JknRequest Request(string poli, string kartu) => new JknRequest
        {
            nomorkartu = kartu, nik = "3301" + kartu, nohp = "0813", kodepoli = poli, norm = "RM" + kartu, tanggalperiksa = Tanggal, kodedokter = 202, jampraktek = "13:00-16:00", jeniskunjungan = 1, nomorreferensi = "RUJ" + kartu
        };

        [Fact]
        public async Task GetCredentialMobileJkn_ChecksUsernameAndPassword()
        {
            // A database of its own holds just this one credential row for the check.
            var database = ServicesFixture.NewDatabase();
            await fixture.Execute("insert into BPJS_ID (XUsername, XPassword) values ('rs', 'rahasia')", null, database);
            var service = fixture.Services(true, database).GetRequiredService<IMobileJknServiceHospital>();

            Assert.Equal("rahasia", (await service.GetCredentialMobileJkn("rs", "rahasia")).XPassword);
            // A wrong username throws ArgumentException with this message rather than returning a
            // result.
            Assert.Equal("Incorrect Credential", (await Assert.ThrowsAsync<ArgumentException>(() => service.GetCredentialMobileJkn("lain", "rahasia"))).Message);
        }

        [Fact]
        public async Task CreateTakeAntrean_StoresTheBookingAndAnswersItsStatus()
        {
            var poli = await Poli();
            var service = fixture.Service<IMobileJknServiceHospital>();

            var first = await service.CreateTakeAntrean(Request(poli, "0001"));
            var second = await service.CreateTakeAntrean(Request(poli, "0002"));

            // The second booking gets number 2, and one of the three JKN slots is left.
            Assert.Equal((2, "Poli Mata", "dr. Sari", 1, 3), (second.angkaantrean, second.namapoli, second.namadokter, second.sisakuotajkn, second.kuotajkn));
            var booking = await service.GetBpjsAntrianByKodeBooking(second.kodebooking);
            Assert.Equal(("RM0002", "RUJ0002", 1), ((string)booking.NoRM, (string)booking.NomorReferensi, (int)booking.JenisKunjungan));
            var status = await service.GetStatusAntrean(poli, Tanggal, 202, "13:00-16:00");
            // Neither booking has checked in, so both still wait; the JKN quota drops to 1 while
            // the non-JKN quota stays at its full 2.
            Assert.Equal((2, 2, 1, 2), (status.totalantrean, status.sisaantrean, status.sisakuotajkn, status.sisakuotanonjkn));
            // One booking is ahead of the second, giving a wait of 600; the first booking has none
            // ahead of it.
            Assert.Equal((1, 600), ((await service.GetSisaAntrean(second.kodebooking)).sisaantrean, (await service.GetSisaAntrean(second.kodebooking)).waktutunggu));
            Assert.Equal(0, (await service.GetSisaAntrean(first.kodebooking)).sisaantrean);
            // GetKuotaAntrian gives the Kuota value seeded by Poli, 3.
            Assert.Equal(3, await service.GetKuotaAntrian(poli));
            Assert.Equal(2, (await service.GetBpjsAntrianByKodePoliTanggalPeriksa(poli, Tanggal)).Count);
        }

        [Fact]
        public async Task CheckInAndBatal_ChangeTheBookingAndTheCounts()
        {
            var poli = await Poli();
            var service = fixture.Service<IMobileJknServiceHospital>();
            var first = await service.CreateTakeAntrean(Request(poli, "0001"));
            var second = await service.CreateTakeAntrean(Request(poli, "0002"));

            // The waktu value is stored unchanged as WaktuCheckIn, as the check below reads back.
            Assert.True(await service.CheckIn(new JknRequest { kodebooking = first.kodebooking, waktu = 1896000000000 }));
            var status = await service.GetStatusAntrean(poli, Tanggal, 202, "13:00-16:00");
            // After check-in the first booking becomes the one being called and leaves the waiting
            // count, which drops to 1 while the total stays 2.
            Assert.Equal((2, 1, first.nomorantrean), (status.totalantrean, status.sisaantrean, status.antreanpanggil));
            Assert.Equal(1896000000000L, (long)(await service.GetBpjsAntrianByKodeBooking(first.kodebooking)).WaktuCheckIn);

            // A checked-in booking cannot be cancelled, and a cancelled one cannot check in; both
            // refusals come back as false rather than as an exception.
            Assert.False(await service.BatalAntrean(new JknRequest { kodebooking = first.kodebooking, keterangan = "batal" }));
            Assert.True(await service.BatalAntrean(new JknRequest { kodebooking = second.kodebooking, keterangan = "batal" }));
            Assert.False(await service.CheckIn(new JknRequest { kodebooking = second.kodebooking, waktu = 1896000000000 }));

            // The cancelled booking drops out of the total but keeps its remark, and
            // GetSisaAntrean returns a result with a null kodebooking for it.
            Assert.Equal(1, (await service.GetStatusAntrean(poli, Tanggal, 202, "13:00-16:00")).totalantrean);
            Assert.Equal("batal", (string)(await service.GetBpjsAntrianByKodeBooking(second.kodebooking)).Keterangan);
            Assert.Null((await service.GetSisaAntrean(second.kodebooking)).kodebooking);
        }

        [Fact]
        public async Task CreateNewPatient_StoresThePhone()
        {
            var kartu = ServicesFixture.Id();
            var service = fixture.Service<IMobileJknServiceHospital>();

            // nama is stored as FirstName and nohp as CellPhone, and the patient is found again by
            // card number.
            Assert.True(await service.CreateNewPatient(new JknPatienRequest { nomorkartu = kartu, nik = "3301" + kartu, nama = "Andi", jeniskelamin = "L", tanggallahir = "1985-03-04", nohp = "08129999" }));

            var patient = await service.GetPatientByNoKartu(kartu);
            Assert.Equal(("Andi", "08129999"), (patient.FirstName, patient.CellPhone));
        }

        [Fact]
        public async Task JadwalOperasi_ListsByDatesAndByPatient()
        {
            // The surgery schedules go into a database of their own, so the date range and the
            // card lookup see only these three rows.
            var database = ServicesFixture.NewDatabase();
            await fixture.Execute(@"insert into JadwalOperasi (kodebooking, TanggalOperasi, JenisTindakan, KodePoli, NamaPoli, Terlaksana, NoPeserta, LastUpdate) values
                ('OP1', '2030-03-01', 'Operasi katarak', 'MAT', 'Poli Mata', 0, '0001', '2030-02-01 10:00:00'),
                ('OP2', '2030-03-05', 'Apendektomi', 'BED', 'Poli Bedah', 1, '0002', '2030-02-01 10:00:00'),
                ('OP3', '2030-04-01', 'Operasi katarak', 'MAT', 'Poli Mata', 0, '0001', '2030-02-01 10:00:00')", null, database);
            var service = fixture.Services(true, database).GetRequiredService<IMobileJknServiceHospital>();

            // The March range keeps OP1 and OP2 and drops OP3, which is in April; the lookup by
            // card 0001 returns both of its operations across months.
            var rs = await service.GetJadwalOperasiRs(new JknRequest { tanggalawal = "2030-03-01", tanggalakhir = "2030-03-31" });
            var pasien = await service.GetJadwalOperasiPasien(new JknRequest { nopeserta = "0001" });

            Assert.Equal(new[] { "OP1", "OP2" }, rs.Select(r => r.kodebooking));
            // Dates come back as yyyy-MM-dd strings and terlaksana as a number, 1 for the
            // operation seeded as done.
            Assert.Equal(("2030-03-05", "Apendektomi", 1, "0002"), (rs[1].tanggaloperasi, rs[1].jenistindakan, rs[1].terlaksana, rs[1].nopeserta));
            // lastupdate is the stored time read as UTC and turned into Unix milliseconds.
            Assert.Equal(new DateTimeOffset(2030, 2, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), rs[0].lastupdate);
            Assert.Equal(new[] { "OP1", "OP3" }, pasien.Select(r => r.kodebooking));
        }

        [Fact]
        public async Task CreateLog_WritesBpjsLog()
        {
            // A unique URL lets the query find this test's row in the shared BPJS_log table.
            var url = "http://rs/" + ServicesFixture.Id();
            // Arguments go request, response, method, module, URL, then the header text.
            await fixture.Service<IMobileJknServiceHospital>().CreateLog("{\"a\":1}", "{\"ok\":true}", "POST", "ambilantrean", url, "x-token: t");

            var log = await fixture.Query<dynamic>("select * from BPJS_log where url = @url", new { url });
            Assert.Equal(("{\"a\":1}", "{\"ok\":true}", "POST", "ambilantrean", "x-token: t"), ((string)log.request, (string)log.response, (string)log.methodType, (string)log.module, (string)log.headerRequest));
            // createdDate is not passed in, yet it is filled when the row is written.
            Assert.NotNull(log.createdDate);
        }
    }
}
