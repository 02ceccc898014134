-- parameters: @norm, @useridmobile
-- All bookings the user made without JKN, latest date first, each with its state.
SELECT b.kodebooking, b.NomorAntrean AS nomorantrean, b.AngkaAntrean AS angkaantrean, b.KodePoli AS kodepoli, a.NamaPoli AS namapoli,
       strftime('%Y-%m-%d', b.TanggalPeriksa) AS tanggalperiksa, b.EstimasiDilayani AS estimasidilayani,
       CASE WHEN b.isBatal = 1 THEN 'Batal' WHEN b.WaktuCheckIn IS NOT NULL THEN 'Check in' ELSE 'Belum check in' END AS keterangan
FROM BPJS_Antrian b LEFT JOIN Antrian a ON a.KodePoli = b.KodePoli AND a.KodeDokter = b.KodeDokter AND a.JamPraktek = b.JamPraktek
WHERE b.JenisPasien = 'NON JKN' AND b.NoRM = @norm AND b.UserIdMobile = @useridmobile
ORDER BY b.TanggalPeriksa DESC, b.AngkaAntrean;
