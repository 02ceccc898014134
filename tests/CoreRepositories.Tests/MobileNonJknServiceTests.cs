/*
 * Books non-JKN queue numbers for one clinic and day through IMobileNonJknService, then reads
 * status and the patient list, cancels one booking and reads them again. The steps depend on their
 * order: each later assertion counts the bookings made and cancelled before it.
 */
using CoreEntities.DTO.MobielJkn;
using CoreRepositories.Interfacases;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class MobileNonJknServiceTests
    {
        /// <summary>
        /// One date is used in every request and lookup, so bookings, status and list all refer to
        /// the same day.
        /// </summary>
        private const string Tanggal = "2030-03-10";
        private readonly ServicesFixture fixture;

        public MobileNonJknServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task Antrean_TakeStatusListAndCancel()
        {
            // A fresh clinic code keys every row this test inserts; the counts asserted below
            // assume no other booking shares it.
            var poli = ServicesFixture.Id();
            // Two schedules of one doctor, each with a non-JKN quota of 2; the assertions show the
            // quota is not summed over both rows, since a third booking fails.
            await fixture.Execute("insert into Antrian (KodePoli, NamaPoli, KodeDokter, NamaDokter, JamPraktek, Kuota, KuotaNonJkn) values (@poli, 'Poli Gigi', '303', 'drg. Rina', '13:00-15:00', 5, 2), (@poli, 'Poli Gigi', '303', 'drg. Rina', '09:00-11:00', 5, 2)", new { poli });
            var service = fixture.Service<IMobileNonJknService>();
            // The same request shape serves booking and cancelling; useridmobile is "u" plus norm,
            // which is why the lookups pass "uA1" and "uA2".
            NonJknRequest Request(string norm) => new NonJknRequest { kodepoli = poli, tanggalperiksa = Tanggal, keluhan = "sakit gigi", kodedokter = 303, norm = norm, useridmobile = "u" + norm, keterangan = "tidak jadi" };

            var first = await service.CreateTakeAntrean(Request("A1"));
            var second = await service.CreateTakeAntrean(Request("A2"));
            // The third patient exceeds the non-JKN quota of 2.
            await Assert.ThrowsAnyAsync<Exception>(() => service.CreateTakeAntrean(Request("A3")));

            // The first booking gets number 1; after the second, 0 of the 2 non-JKN places remain.
            Assert.Equal((1, 0, 2, "Poli Gigi"), (first.angkaantrean, second.sisakuotanonjkn, second.kuotanonjkn, second.namapoli));
            var status = Assert.Single(await service.GetStatusAntrean(poli, Tanggal, "A2", "uA2"));
            // Both bookings are still waiting (total 2, remaining 2), and "-" shows that no number
            // has been called.
            Assert.Equal((second.kodebooking, 2, 2, "-"), (status.kodebooking, status.totalantrean, status.sisaantrean, status.antreanpanggil));
            Assert.Equal("Belum check in", Assert.Single(await service.GetListAntrean("A1", "uA1")).keterangan);

            Assert.True(await service.BatalAntrean(Request("A1")));
            // Cancelling an already cancelled booking returns false instead of throwing.
            Assert.False(await service.BatalAntrean(Request("A1")));

            // A cancelled booking stays in the patient's list, now marked "Batal".
            var list = Assert.Single(await service.GetListAntrean("A1", "uA1"));
            Assert.Equal((first.kodebooking, "Batal", Tanggal), (list.kodebooking, list.keterangan, list.tanggalperiksa));
            Assert.Empty(await service.GetStatusAntrean(poli, Tanggal, "A1", "uA1"));
            // The cancelled booking no longer counts toward the total, which drops from 2 to 1.
            Assert.Equal(1, Assert.Single(await service.GetStatusAntrean(poli, Tanggal, "A2", "uA2")).totalantrean);
        }
    }
}
