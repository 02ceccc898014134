-- parameters: @po, @poType, @kodeProduk
-- The lines of a purchase order (all, or of one product), priced as EpoService prices them.
select pr.sPONO as NoPO, pr.sIDProduk as KodeProduk, pa.NamaProduk as Description, pr.fQty as Quantity, pr.sUnit as Satuan, pr.fPrice as Harga, pr.fDisc as Diskon, pr.Ket
from POUmum_Detail pr join Product_InvATK pa on pa.IDProduk = pr.sIDProduk
where pr.sPONO = @po and @poType <> 'farmasi' and (ifnull(@kodeProduk, '') = '' or pr.sIDProduk = @kodeProduk)
union all
select pr.NoPO, pr.KodeProduk, p.Description, pr.Quantity, pr.Satuan,
    case when ifnull(r.fPurchasePrice, 0) > 0 then r.fPurchasePrice else p.LastPricePurchase end, pr.fDisc, pr.Ket
from PO_Rincian pr join Pharmacy p on p.PharmacyCode = pr.KodeProduk
    left join RincianSatuan r on r.KodeProduk = pr.KodeProduk and r.SatuanRincian = pr.Satuan
where pr.NoPO = @po and @poType = 'farmasi' and (ifnull(@kodeProduk, '') = '' or pr.KodeProduk = @kodeProduk)
order by KodeProduk;
