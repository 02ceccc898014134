-- parameters: @tanggalAwal, @tanggalAkhir
-- The hospital's operation schedule between two dates (inclusive).
SELECT kodebooking, strftime('%Y-%m-%d', TanggalOperasi) AS tanggaloperasi, JenisTindakan AS jenistindakan, KodePoli AS kodepoli, NamaPoli AS namapoli,
       Terlaksana AS terlaksana, NoPeserta AS nopeserta, strftime('%s', LastUpdate) * 1000 AS lastupdate
FROM JadwalOperasi WHERE date(TanggalOperasi) BETWEEN date(@tanggalAwal) AND date(@tanggalAkhir) ORDER BY TanggalOperasi, kodebooking;
