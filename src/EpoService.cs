/*
 * Reads and updates purchase orders of two kinds against one shared database connection: general
 * purchase orders in the POUmum_Header/POUmum_Detail tables, and pharmacy orders in
 * PO_Header/PO_Rincian, chosen by a type string that equals "farmasi" for the pharmacy kind. List
 * and search methods build SQL text piece by piece, appending WHERE conditions and Dapper
 * parameters side by side so each placeholder has a matching value. Detail, total, stock and usage
 * lookups go through plain queries or stored procedures. Approve, confirm and line edits report
 * success as a bool and log exceptions instead of throwing them. CreateLog and GetEpoLog write and
 * read audit rows under the fixed key "E-PO".
 */
using CoreEntities.DBContext;
using CoreRepositories.Interfacases;
using Dapper;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CoreEntities.DTO.Epo;

namespace CoreRepositories.Services
{
    public class EpoService : IEpoService
    {
        private readonly DBTaltenexContext dbTaltenexContext;
        /// <summary>
        /// Created once in the constructor and reused by every method of this instance, so all
        /// queries from one service object share this single connection.
        /// </summary>
        private IDbConnection connection;
        private readonly HttpClient httpClient;
        private readonly ILogger<EpoService> logger;
        public EpoService(DBTaltenexContext dbTaltenexContext, HttpClient httpClient, ILogger<EpoService> logger)
        {
            this.dbTaltenexContext = dbTaltenexContext;
            this.connection = this.dbTaltenexContext.CreateConnection();
            this.httpClient = httpClient;
            this.logger = logger;
        }

        /// <summary>
        /// Returns up to 50 general purchase orders joined to their vendor, newest PO number first.
        /// The approval and confirmation flags select the base filter; optional PO number and date
        /// filters are then ANDed on.
        /// </summary>
        public async Task<List<dynamic>> GetEpoUmum(string startDate, string endDate, string poNo, bool isConfirm, bool isApproved = false)
        {
            DynamicParameters parameter = new DynamicParameters();
            string query = @"
        select top 50 ph.*, ph.sPONO  as NoPO, ph.dPODate as Tanggal,v.NamaVendor from POUmum_Header ph join Vendor v on v.IdVendor = ph.sVendorID ";

            // Unapproved rows include those where Approved is NULL, not just 0.
            string awal = @" where (Approved = 0 or Approved is null) ";
            if (isApproved)
            {
                awal = @" where Approved = 1 ";
            }

            query += awal;

            if (isConfirm)
            {
                query += @" and ph.Confirm = 1 ";
            }
            else
            {
                query += @" and (ph.Confirm = 0 or ph.Confirm is null) ";
            }
            // When both flags are set, the AND between the approval and confirmation tests becomes
            // an OR. For example, " where Approved = 1  and ph.Confirm = 1 " becomes " where
            // (Approved = 1  or ph.Confirm = 1 ) ". This rewrite runs before the PO number and
            // date clauses are appended, so those clauses still narrow the result with AND.
            if (isApproved & isConfirm)
            {
                query = query.Replace(" where ", " where (").Replace(" and ", " or ") + ") ";
            }

            if (!string.IsNullOrEmpty(poNo))
            {
                query += @" and ph.sPONO = @pono";
                parameter.Add("pono", poNo, DbType.String, ParameterDirection.Input);
            }
            // A start date alone matches that exact PO date. With both dates, an inclusive BETWEEN
            // range is used. An end date without a start date adds no filter. Dates stay as
            // strings, and the database converts them when comparing.
            if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
            {
                query += @" and ph.dPODate = @startDate ";
                parameter.Add("startDate", startDate, DbType.String, ParameterDirection.Input);
            }
            if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
            {
                query += @" and ph.dPODate between @startDate and @endDate ";
                parameter.Add("startDate", startDate, DbType.String, ParameterDirection.Input);
                parameter.Add("endDate", endDate, DbType.String, ParameterDirection.Input);
            }

            // TOP 50 is applied after this ordering, so the 50 highest PO numbers that pass the
            // filters are returned.
            query += @" order by ph.sPONO  desc ";

            var listdata = (await connection.QueryAsync<dynamic>(query, parameter)).ToList();
            return listdata;
        }

        /// <summary>
        /// Same search as GetEpoUmum, but over pharmacy orders, where PO number and date are the
        /// NoPO and Tanggal columns. There is no OR rewrite here, so approval and confirmation are
        /// always both required.
        /// </summary>
        public async Task<List<dynamic>> GetEpoFarmasi(string startDate, string endDate, string poNo, bool isConfirm, bool isApproved = false)
        {
            DynamicParameters parameter = new DynamicParameters();
            string query = @"
                        SELECT TOP 50 ph.*, v.NamaVendor 
                        FROM PO_Header ph  
                        JOIN Vendor v ON v.IdVendor = ph.Vendor ";

            string awal = @" where (Approved = 0 or Approved is null) ";
            if (isApproved)
            {
                awal = @" where Approved = 1 ";
            }

            query += awal;

            if (isConfirm)
            {
                query += @" and ph.Confirm = 1 ";
            }
            else
            {
                query += @" and (ph.Confirm = 0 or ph.Confirm is null) ";
            }
            parameter.Add("Approved ", isApproved, DbType.Boolean, ParameterDirection.Input);

            if (!string.IsNullOrEmpty(poNo))
            {
                query += @" and ph.NoPO = @pono";
                parameter.Add("pono", poNo, DbType.String, ParameterDirection.Input);
            }
            if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
            {
                query += @" and ph.Tanggal = @startDate ";
                parameter.Add("startDate", startDate, DbType.String, ParameterDirection.Input);
            }
            if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
            {
                query += @" and ph.Tanggal between @startDate and @endDate ";
                parameter.Add("startDate", startDate, DbType.String, ParameterDirection.Input);
                parameter.Add("endDate", endDate, DbType.String, ParameterDirection.Input);
            }

            query += @" order by ph.NoPO desc ";

            var listdata = (await connection.QueryAsync<dynamic>(query, parameter)).ToList();
            return listdata;
        }

        /// <summary>
        /// Returns the header row of one order, or null when the stored procedure returns no rows.
        /// The type string is passed through unchanged, so the procedure chooses between the two
        /// order kinds.
        /// </summary>
        public async Task<dynamic> GetEpoHeader(string noPo, string type)
        {
            var parameter = new DynamicParameters();
            var query = @"
        exec SpGetPoHeader @po, @poType";
            parameter.Add("@po", noPo, DbType.String, ParameterDirection.Input);
            parameter.Add("@poType", type, DbType.String, ParameterDirection.Input);
            return await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameter);
        }

        /// <summary>
        /// Returns every detail line of an order from the stored procedure. An empty kodeProduk is
        /// passed to the procedure as an empty string, not as NULL.
        /// </summary>
        public async Task<List<dynamic>> GetEpoRincian(string noPo, string type, string kodeProduk = "")
        {
            var parameter = new DynamicParameters();
            var query = @"
        exec SpGetPoRincian @po, @poType, @kodeProduk";
            parameter.Add("po", noPo, DbType.String, ParameterDirection.Input);
            parameter.Add("poType", type, DbType.String, ParameterDirection.Input);
            parameter.Add("kodeProduk", kodeProduk, DbType.String, ParameterDirection.Input);
            return (await connection.QueryAsync<dynamic>(query, parameter)).ToList();
        }

        /// <summary>
        /// Sends two statements in one batch. The first counts all detail lines of the order, and
        /// the second returns one page of them, so the caller gets both the total count and the
        /// page. Page numbers start at 1: page 3 with pageSize 10 gives Offset 20, which is rows 21
        /// to 30.
        /// </summary>
        public async Task<(List<RincianModel>, int)> GetEpoRincianPagination(string noPo, string type, int page, int pageSize)
        {
            var querySelectUmum = @"
                select pr.sPONO as NoPO, pr.sIDProduk as KodeProduk, pr.fPrice as Harga, pr.fDisc as Diskon , pr.fQty as Quantity, pr.sUnit as Satuan, pa.NamaProduk as Description , '0' as stock, pr.Ket ";
            var queryCount = @"
                select count (*) ";
            var queryFromUmum = @" from POUmum_Detail pr join Product_InvATK pa
				on pa.IDProduk  = pr.sIDProduk where pr.sPONO =  @po  ";
            // Both statements share the same FROM/WHERE text, so the count and the page always
            // cover the same rows.
            var query = $"{queryCount} {queryFromUmum} ; {querySelectUmum} {queryFromUmum}";
            query += @" ORDER BY pr.sIDProduk ";

            // For the pharmacy kind the query is rebuilt from scratch, which drops the ORDER BY
            // already appended for the general kind. Harga is the purchase price when it is above
            // zero and the product's last purchase price otherwise.
            if (type == "farmasi")
            {
                querySelectUmum = @"
                select pr.*, p.Description, stock, case when isnull (fPurchasePrice,0)> 0 then fPurchasePrice else p.LastPricePurchase end as Harga, pr.fDisc as Diskon ";
                queryFromUmum = @" from PO_Rincian pr 
					join Pharmacy p on p.PharmacyCode = pr.KodeProduk 
					left join RincianSatuan R on R.KodeProduk = pr.KodeProduk and pr.Satuan=r.SatuanRincian
				where NoPO = @po ";

                query = $"{queryCount} {queryFromUmum} ; {querySelectUmum} {queryFromUmum}";
                query += @" ORDER BY pr.KodeProduk ";
            }
            // Appended last, so OFFSET/FETCH applies only to the second statement after its ORDER
            // BY, and the count statement is not paged.
            query += @" OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY ";

            using var result = await connection.QueryMultipleAsync(query, new { po = noPo, Offset = (page - 1) * pageSize, PageSize = pageSize });
            // The first result set must hold exactly one row, the count, because Single throws
            // otherwise. It has to be read before the detail rows because the result sets come
            // back in order.
            var count = result.Read<int>(true).Single();
            var list = result.Read<RincianModel>(true).ToList();
            return (list, count);
        }

        /// <summary>
        /// Sums the net value of all lines of an order as (price − price × discount% / 100) ×
        /// quantity. For example, price 10000 with discount 10 and quantity 3 gives (10000 − 1000)
        /// × 3 = 27000. Pharmacy lines use the same price choice as GetEpoRincianPagination.
        /// </summary>
        public async Task<Decimal> GetSumTotal(string noPo, string type)
        {
            string query = string.Empty;
            if (type == "farmasi")
            {
                query = @"
                    select sum((case when isnull (fPurchasePrice,0)> 0 then fPurchasePrice else p.LastPricePurchase end - ((pr.fDisc / 100) * case when isnull (fPurchasePrice,0)> 0 then fPurchasePrice else p.LastPricePurchase end )) * pr.Quantity)   as jum 
                    from PO_Rincian pr 
	                    join Pharmacy p on p.PharmacyCode = pr.KodeProduk 
	                    left join RincianSatuan R on R.KodeProduk = pr.KodeProduk and pr.Satuan=r.SatuanRincian
                    where NoPO = @noPo";
            }
            else
            {
                query = @"
                    select sum((pr.fPrice - ((pr.fDisc / 100) * pr.fPrice )) * pr.fQty)  as jum  
                        from POUmum_Detail pr join Product_InvATK pa
                        on pa.IDProduk  = pr.sIDProduk where pr.sPONO = @noPo";
            }

            var parameter = new DynamicParameters();
            parameter.Add("@noPo", noPo);
            var result = await connection.QueryFirstOrDefaultAsync<dynamic>(query, parameter);
            // SUM yields NULL when the order has no lines, so both a missing row and a NULL sum
            // give 0.
            return result == null || result.jum == null ? 0 : (decimal)result.jum;
        }

        /// <summary>
        /// Sets the quantity and comment of one general order line, found by PO number and product
        /// code. The affected row count is ignored, so true is returned even when no line matched.
        /// Only an exception gives false.
        /// </summary>
        public async Task<bool> UpdatePoUmum(int quantity, string komentar, string noPO, string kodeProduk)
        {
            try
            {
                var query = "UPDATE POUmum_Detail SET fQty = @quantity, Ket = @komentar WHERE sPONO = @noPo AND sIDProduk = @kodeProduk";
                var parameter = new DynamicParameters();
                parameter.Add("quantity", quantity);
                parameter.Add("komentar", komentar);
                parameter.Add("noPo", noPO);
                parameter.Add("kodeProduk", kodeProduk);

                await connection.ExecuteAsync(query, parameter);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error update data " + noPO);
                return false;
            }
        }

        /// <summary>
        /// Pharmacy version of UpdatePoUmum that writes the Quantity column of PO_Rincian. It
        /// returns the same true/false result.
        /// </summary>
        public async Task<bool> UpdatePoFarmasi(int quantity, string komentar, string noPO, string kodeProduk)
        {
            try
            {
                var query = "UPDATE PO_Rincian SET Quantity = @quantity, Ket = @komentar WHERE NoPO = @noPo AND KodeProduk = @kodeProduk";
                var parameter = new DynamicParameters();
                parameter.Add("quantity", quantity);
                parameter.Add("komentar", komentar);
                parameter.Add("noPo", noPO);
                parameter.Add("kodeProduk", kodeProduk);

                await connection.ExecuteAsync(query, parameter);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error update data " + noPO);
                return false;
            }
        }

        /// <summary>
        /// Writes one audit row stamped with the fixed key "E-PO", which GetEpoLog filters on. The
        /// database clock fills both the date and the time column. The caller's IP address is
        /// stored in the computer-name column.
        /// </summary>
        public async Task<bool> CreateLog(string action, string user, string ipAddress, string table, string activity)
        {
            try
            {
                var query = @"
            INSERT INTO TLOG 
            (sKey, sAction, dDate, sTime, sUser, sCompName, sTableName, sActivity) 
            VALUES 
            (@sKey, @sAction, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP, @sUser, @sCompName, @sTableName, @sActivity)";

                var parameter = new DynamicParameters();
                parameter.Add("@sKey", "E-PO", DbType.String, ParameterDirection.Input);
                parameter.Add("@sAction", action, DbType.String, ParameterDirection.Input);
                parameter.Add("@sUser", user, DbType.String, ParameterDirection.Input);
                parameter.Add("@sCompName", ipAddress, DbType.String, ParameterDirection.Input);
                parameter.Add("@sTableName", table, DbType.String, ParameterDirection.Input);
                parameter.Add("@sActivity", activity, DbType.String, ParameterDirection.Input);

                await connection.ExecuteAsync(query, parameter);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error write log");
                return false;
            }
        }

        /// <summary>
        /// Returns every audit row written by CreateLog, newest first, with no limit on the count.
        /// </summary>
        public async Task<List<dynamic>> GetEpoLog()
        {
            var query = @"
        select * from TLOG t where sKey = 'E-PO' order by dDate desc";
            var list = (await connection.QueryAsync<dynamic>(query)).ToList();
            return list;
        }

        /// <summary>
        /// Stores the caller's approval value and records the user as both modifier and approver,
        /// setting all timestamps from the database clock. Any type other than "farmasi" updates
        /// the general header table.
        /// </summary>
        public async Task<bool> ApprovePo(string user, int approved, string poNo, string type)
        {
            try
            {
                var query = @"
                            UPDATE POUmum_Header 
                            SET Approved = @Approved, 
                                UserUbah = @UserUbah, 
                                WaktuUbah = GETDATE(), 
                                TglApproved = GETDATE(), 
                                UserApproved = @UserApproved, 
                                WaktuApproved = GETDATE() 
                            WHERE sPONO = @sPONO";

                if (type == "farmasi")
                {
                    query = @"
                            UPDATE PO_Header 
                            SET Approved = @Approved, 
                                UserUbah = @UserUbah, 
                                WaktuUbah = GETDATE(), 
                                TglApproved = GETDATE(), 
                                UserApproved = @UserApproved, 
                                WaktuApproved = GETDATE() 
                            WHERE NoPO = @sPONO";
                }

                var parameter = new DynamicParameters();
                parameter.Add("@Approved", approved, DbType.Int32, ParameterDirection.Input);
                parameter.Add("@UserUbah", user);
                parameter.Add("@UserApproved", user);
                parameter.Add("@sPONO", poNo);

                await connection.ExecuteAsync(query, parameter);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error update data " + poNo);
                return false;
            }
        }

        /// <summary>
        /// Always sets Confirm to 1. This method has no way to clear the flag, and only the
        /// confirming user and time are recorded.
        /// </summary>
        public async Task<bool> ConfirmPo(string user, string poNo, string type)
        {
            try
            {
                var query = @"
                            UPDATE POUmum_Header 
                            SET Confirm = @Confirm, 
                                UserConfirm = @UserConfirm, 
                                WaktuConfirm = GETDATE()
                            WHERE sPONO = @NoPO";

                if (type == "farmasi")
                {
                    query = @"
                            UPDATE PO_Header 
                            SET Confirm = @Confirm, 
                                UserConfirm = @UserConfirm, 
                                WaktuConfirm = GETDATE()
                            WHERE NoPO = @NoPO";
                }

                var parameter = new DynamicParameters();
                parameter.Add("@Confirm", 1, DbType.Int32, ParameterDirection.Input);
                parameter.Add("@UserConfirm", user);
                parameter.Add("@NoPO", poNo);

                await connection.ExecuteAsync(query, parameter);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error update data " + poNo);
                return false;
            }
        }

        /// <summary>
        /// Calls the stock procedure with a date, depot, product and PO number, and returns its
        /// Stock column as text. It returns "0" when no row comes back or Stock is NULL.
        /// </summary>
        public async Task<string> GetStok(string tanggal, string depo, string kodeProduk, string poNo)
        {
            var parameter = new DynamicParameters();
            parameter.Add("@Tanggal", tanggal);
            parameter.Add("@Depo", depo);
            parameter.Add("@KodeProduk", kodeProduk);
            parameter.Add("@NoPO", poNo);

            var result = await connection.QueryFirstOrDefaultAsync<dynamic>("Sp_SisaStokPO", parameter, commandType: CommandType.StoredProcedure);
            if (result == null)
            {
                return "0";
            }
            if (result.Stock == null)
            {
                return "0";
            }
            return result.Stock.ToString();
        }

        /// <summary>
        /// Calls the sales procedure and returns its Sales column as text, falling back to "0" in
        /// the same two cases as GetStok.
        /// </summary>
        public async Task<string> GetRataPemakaian(string tanggal, string kodeProduk, string poNo)
        {
            var parameter = new DynamicParameters();
            parameter.Add("@Tanggal", tanggal);
            parameter.Add("@KodeProduk", kodeProduk);
            parameter.Add("@NoPO", poNo);

            var result = await connection.QueryFirstOrDefaultAsync<dynamic>("INV_PO_HitungPenjualan", parameter, commandType: CommandType.StoredProcedure);
            if (result == null)
            {
                return "0";
            }
            if (result.Sales == null)
            {
                return "0";
            }
            return result.Sales.ToString();
        }
    }
}
