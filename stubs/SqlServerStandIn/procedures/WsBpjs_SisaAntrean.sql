-- parameters: @nomorkartu, @kodePoli, @tanggalPeriksa, @kodeBooking
-- What is left before a booking (by its code, or by card, poli and date): the bookings ahead not yet called, 10 minutes each.
SELECT *, sisaantrean * 600 AS waktutunggu FROM (
    SELECT b.kodebooking, b.NomorAntrean AS nomorantrean, a.NamaPoli AS namapoli, a.NamaDokter AS namadokter,
           (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.TanggalPeriksa = b.TanggalPeriksa AND c.isBatal IS NULL
            AND c.WaktuCheckIn IS NULL AND c.AngkaAntrean < b.AngkaAntrean) AS sisaantrean,
           IFNULL((SELECT c.NomorAntrean FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.TanggalPeriksa = b.TanggalPeriksa AND c.isBatal IS NULL
                   AND c.WaktuCheckIn IS NOT NULL ORDER BY c.AngkaAntrean DESC LIMIT 1), '-') AS antreanpanggil, '' AS keterangan
    FROM BPJS_Antrian b LEFT JOIN Antrian a ON a.KodePoli = b.KodePoli AND a.KodeDokter = b.KodeDokter AND a.JamPraktek = b.JamPraktek
    WHERE b.isBatal IS NULL AND (b.kodebooking = @kodeBooking OR (b.NomorKartu = @nomorkartu AND b.KodePoli = @kodePoli AND b.TanggalPeriksa = date(@tanggalPeriksa))));
