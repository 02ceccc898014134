-- parameters: @noPeserta
-- The operations scheduled for one JKN participant.
SELECT kodebooking, strftime('%Y-%m-%d', TanggalOperasi) AS tanggaloperasi, JenisTindakan AS jenistindakan, KodePoli AS kodepoli, NamaPoli AS namapoli,
       Terlaksana AS terlaksana
FROM JadwalOperasi WHERE NoPeserta = @noPeserta ORDER BY TanggalOperasi, kodebooking;
