-- parameters: @po, @poType
-- The header of a purchase order, 'farmasi' (PO_Header) or general (POUmum_Header), with its vendor.
select ph.sPONO as NoPO, ph.dPODate as Tanggal, v.IdVendor, v.NamaVendor, ph.Approved, ph.Confirm
from POUmum_Header ph join Vendor v on v.IdVendor = ph.sVendorID
where ph.sPONO = @po and @poType <> 'farmasi'
union all
select ph.NoPO, ph.Tanggal, v.IdVendor, v.NamaVendor, ph.Approved, ph.Confirm
from PO_Header ph join Vendor v on v.IdVendor = ph.Vendor
where ph.NoPO = @po and @poType = 'farmasi';
