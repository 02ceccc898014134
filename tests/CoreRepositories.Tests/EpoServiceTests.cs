/*
 * Exercises the E-PO service against a seeded database: reading general and pharmacy purchase
 * orders with their lines, pages and totals, editing quantities, approving and confirming, reading
 * stock and average usage for a pharmacy line, and writing the activity log. Every test calls
 * Orders first, which seeds a fresh database and resolves IEpoService bound to it, so no test sees
 * another's edits or approvals. In the header, line and total calls, the second argument picks the
 * order kind, "umum" or "farmasi".
 */
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class EpoServiceTests
    {
        /// <summary>
        /// Shared by the tests of the "services" collection; the tests use it to run SQL and to
        /// build service providers.
        /// </summary>
        private readonly ServicesFixture fixture;

        public EpoServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A database of its own with a general PO "PU-1" (2 x 50.000 less 10%, 10 x 3.000), a pharmacy PO "PF-1"
        /// (5 boxes at the box price 12.000 less 10%, 3 strips at the last purchase price 2.000), the stock card
        /// of OBT1 (70 left in APOTEK on 15/03) and its sales (180 from January to March 2024).
        /// </summary>
        private async Task<IEpoService> Orders()
        {
            // The same database value goes to both Execute and Services, and the seed runs before
            // the service is resolved, so the service reads exactly these rows.
            var database = ServicesFixture.NewDatabase();
            await fixture.Execute(@"
                insert into Vendor (IdVendor, NamaVendor) values ('V1', 'PT Sumber Makmur');
                insert into Product_InvATK (IDProduk, NamaProduk) values ('ATK1', 'Kertas A4'), ('ATK2', 'Pulpen');
                insert into POUmum_Header (sPONO, dPODate, sVendorID) values ('PU-1', '2024-03-15 00:00:00', 'V1');
                insert into POUmum_Detail (sPONO, sIDProduk, fPrice, fDisc, fQty, sUnit) values ('PU-1', 'ATK1', 50000, 10, 2, 'rim'), ('PU-1', 'ATK2', 3000, 0, 10, 'pcs');
                insert into Pharmacy (PharmacyCode, Description, LastPricePurchase) values ('OBT1', 'Amoxicillin', 1000), ('OBT2', 'Ibuprofen', 2000);
                insert into RincianSatuan (KodeProduk, SatuanRincian, fPurchasePrice) values ('OBT1', 'box', 12000);
                insert into PO_Header (NoPO, Tanggal, Vendor, Approved, Confirm) values ('PF-1', '2024-03-16', 'V1', 0, 0);
                insert into PO_Rincian (NoPO, KodeProduk, Quantity, Satuan, fDisc, stock) values ('PF-1', 'OBT1', 5, 'box', 10, 7), ('PF-1', 'OBT2', 3, 'strip', 0, null);
                insert into KartuStok (KodeProduk, Depo, Tanggal, Masuk, Keluar) values ('OBT1', 'APOTEK', '2024-03-01 00:00:00', 100, 0),
                    ('OBT1', 'APOTEK', '2024-03-10 08:00:00', 0, 30), ('OBT1', 'GUDANG', '2024-03-10 00:00:00', 50, 0), ('OBT1', 'APOTEK', '2024-03-20 00:00:00', 0, 5);
                insert into [Activity Drugs] ([Case ID], DrugsID, Qty, TransactionDate) values ('1', 'OBT1', 1000, '2023-12-31 00:00:00'),
                    ('2', 'OBT1', 90, '2024-01-10 00:00:00'), ('3', 'OBT1', 30, '2024-02-10 00:00:00'), ('4', 'OBT1', 60, '2024-03-31 12:00:00'), ('5', 'OBT1', 500, '2024-04-01 09:00:00');",
                database: database);
            return fixture.Services(database: database).GetRequiredService<IEpoService>();
        }

        [Fact]
        public async Task PurchaseOrders_ListHeaderLinesAndTotal()
        {
            var epo = await Orders();

            // Only PU-1 falls in March 2024 and it is unconfirmed, so one row comes back with the
            // vendor name joined from Vendor; asking for approved orders gives nothing, since no
            // order has been approved yet.
            Assert.Equal("PT Sumber Makmur", (string)Assert.Single(await epo.GetEpoUmum("2024-03-01", "2024-03-31", null, isConfirm: false)).NamaVendor);
            Assert.Empty(await epo.GetEpoUmum(null, null, "PU-1", isConfirm: false, isApproved: true));
            Assert.Equal("PF-1", (string)Assert.Single(await epo.GetEpoFarmasi("2024-03-16", null, null, isConfirm: false)).NoPO);

            Assert.Equal("PT Sumber Makmur", (string)(await epo.GetEpoHeader("PU-1", "umum")).NamaVendor);
            Assert.Equal("V1", (string)(await epo.GetEpoHeader("PF-1", "farmasi")).IdVendor);
            Assert.Equal(2, (await epo.GetEpoRincian("PF-1", "farmasi")).Count);
            Assert.Equal("Ibuprofen", (string)Assert.Single(await epo.GetEpoRincian("PF-1", "farmasi", "OBT2")).Description);

            // Page 2 with one line per page returns the second line, ATK2, while count is the
            // number of all lines, 2; a general PO line, which has no stock value, reads back as
            // "0".
            var (umum, count) = await epo.GetEpoRincianPagination("PU-1", "umum", 2, 1);
            Assert.Equal(2, count);
            var line = Assert.Single(umum);
            Assert.Equal(("ATK2", "Pulpen", 3000m, 10m, "0"), (line.KodeProduk, line.Description, line.Harga.Value, line.Quantity.Value, line.stock));
            var (farmasi, _) = await epo.GetEpoRincianPagination("PF-1", "farmasi", 1, 10);
            // Harga is the unit price before the discount: OBT1 keeps 12000 even though its line
            // has 10% off.
            Assert.Equal(new decimal?[] { 12000, 2000 }, farmasi.Select(l => l.Harga));
            // The pharmacy line's stock comes straight from the stock column of PO_Rincian,
            // returned as a string.
            Assert.Equal("7", farmasi[0].stock);

            // Totals apply each line's percent discount: PU-1 is 2 x 50000 x 0.9 = 90000 plus 10 x
            // 3000 = 30000, giving 120000; PF-1 is 5 x 12000 x 0.9 = 54000 plus 3 x 2000 = 6000,
            // giving 60000.
            Assert.Equal(120000m, await epo.GetSumTotal("PU-1", "umum"));
            Assert.Equal(60000m, await epo.GetSumTotal("PF-1", "farmasi"));
        }

        [Fact]
        public async Task PurchaseOrders_EditApproveAndConfirm()
        {
            var epo = await Orders();

            // Both update calls take the new quantity and remark first, then the PO number and
            // product code of the line to change.
            Assert.True(await epo.UpdatePoUmum(3, "tambah satu rim", "PU-1", "ATK1"));
            Assert.True(await epo.UpdatePoFarmasi(8, "stok menipis", "PF-1", "OBT2"));
            var atk = Assert.Single(await epo.GetEpoRincian("PU-1", "umum", "ATK1"));
            // The general line's quantity reads back as a double and the remark as Ket; the
            // pharmacy quantity reads back as a decimal.
            Assert.Equal((3d, "tambah satu rim"), ((double)atk.Quantity, (string)atk.Ket));
            Assert.Equal(8m, (decimal)Assert.Single(await epo.GetEpoRincian("PF-1", "farmasi", "OBT2")).Quantity);

            foreach (var (po, type) in new[] { ("PU-1", "umum"), ("PF-1", "farmasi") })
            {
                // Each order is approved and then confirmed, by different users; both calls report
                // success with true.
                Assert.True(await epo.ApprovePo("manager", 1, po, type));
                Assert.True(await epo.ConfirmPo("gudang", po, type));
            }
            // With both flags set the filter now matches PU-1, and the stored user names show
            // which call wrote which column; an unknown PO number still gives an empty list.
            var umum = Assert.Single(await epo.GetEpoUmum(null, null, "PU-1", isConfirm: true, isApproved: true));
            Assert.Equal(("manager", "gudang"), ((string)umum.UserApproved, (string)umum.UserConfirm));
            Assert.Empty(await epo.GetEpoUmum(null, null, "PU-9", isConfirm: true, isApproved: true));
            var farmasi = Assert.Single(await epo.GetEpoFarmasi(null, null, "PF-1", isConfirm: true, isApproved: true));
            Assert.Equal(("manager", "gudang", true), ((string)farmasi.UserApproved, (string)farmasi.UserConfirm, (bool)farmasi.Approved));
            // Once confirmed, PF-1 no longer matches a filter for unconfirmed orders.
            Assert.Empty(await epo.GetEpoFarmasi(null, null, "PF-1", isConfirm: false));
        }

        [Fact]
        public async Task GetStokAndRataPemakaian_ReadStockCardAndSales()
        {
            var epo = await Orders();

            // 70 is the APOTEK balance up to the given date: 100 in on 01/03 less 30 out on 10/03,
            // with the GUDANG row and the 20/03 issue left out. A product with no stock card gives
            // "0".
            Assert.Equal("70", await epo.GetStok("2024-03-15", "APOTEK", "OBT1", "PF-1"));
            Assert.Equal("0", await epo.GetStok("2024-03-15", "APOTEK", "OBT2", "PF-1"));
            // Only the January to March sales count: 90 + 30 + 60 = 180 over three months gives
            // 60, so the row at noon on 31/03 is included while those on 31/12 and on 01/04 are
            // not.
            Assert.Equal("60", await epo.GetRataPemakaian("2024-04-01", "OBT1", "PF-1"));
        }

        [Fact]
        public async Task CreateLog_ThenGetEpoLog()
        {
            var epo = await Orders();

            // sKey is not passed in; the service writes "E-PO" itself, and the fresh database
            // makes this the only log row.
            Assert.True(await epo.CreateLog("APPROVE", "manager", "10.1.2.3", "POUmum_Header", "Approve PU-1"));

            var log = Assert.Single(await epo.GetEpoLog());
            Assert.Equal(("E-PO", "APPROVE", "manager", "10.1.2.3", "Approve PU-1"), ((string)log.sKey, (string)log.sAction, (string)log.sUser, (string)log.sCompName, (string)log.sActivity));
        }
    }
}
