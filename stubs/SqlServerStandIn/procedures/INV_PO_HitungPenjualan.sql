-- parameters: @Tanggal, @KodeProduk, @NoPO
-- The average monthly sales of a product over the three months before the date.
select ifnull(sum(ad.Qty), 0) / 3.0 as Sales
from [Activity Drugs] ad
where ad.DrugsID = @KodeProduk and ad.TransactionDate >= date(@Tanggal, '-3 months') and ad.TransactionDate < date(@Tanggal);
