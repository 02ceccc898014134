-- parameters: @Tanggal, @Depo, @KodeProduk, @NoPO
-- The stock of a product left in a depot at the end of the day: all its movements up to then.
select ifnull(sum(ifnull(Masuk, 0) - ifnull(Keluar, 0)), 0) as Stock
from KartuStok
where KodeProduk = @KodeProduk and Depo = @Depo and Tanggal < date(@Tanggal, '+1 day');
