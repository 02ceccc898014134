-- parameters: @kodePoli, @tanggalPeriksa, @norm, @useridmobile
-- The user's bookings in a poli on a date, with the poli's queue: all bookings, those not yet called, and the last called.
SELECT b.kodebooking, b.NomorAntrean AS nomorantrean, b.AngkaAntrean AS angkaantrean, b.KodePoli AS kodepoli, a.NamaPoli AS namapoli,
       strftime('%Y-%m-%d', b.TanggalPeriksa) AS tanggalperiksa, b.EstimasiDilayani AS estimasidilayani,
       (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.TanggalPeriksa = b.TanggalPeriksa AND c.isBatal IS NULL) AS totalantrean,
       (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.TanggalPeriksa = b.TanggalPeriksa AND c.isBatal IS NULL AND c.WaktuCheckIn IS NULL) AS sisaantrean,
       IFNULL((SELECT c.NomorAntrean FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.TanggalPeriksa = b.TanggalPeriksa AND c.isBatal IS NULL
               AND c.WaktuCheckIn IS NOT NULL ORDER BY c.AngkaAntrean DESC LIMIT 1), '-') AS antreanpanggil, '' AS keterangan
FROM BPJS_Antrian b LEFT JOIN Antrian a ON a.KodePoli = b.KodePoli AND a.KodeDokter = b.KodeDokter AND a.JamPraktek = b.JamPraktek
WHERE b.KodePoli = @kodePoli AND b.TanggalPeriksa = date(@tanggalPeriksa) AND b.NoRM = @norm AND b.UserIdMobile = @useridmobile AND b.isBatal IS NULL;
