-- parameters: @kodePoli, @tanggalPeriksa, @kodeDokter, @jamPraktek
-- Queue status of a poli on a date, one row per doctor's schedule (only the given doctor and hours, when given).
-- A checked-in booking has been called; the remaining ones have not.
SELECT a.NamaPoli AS namapoli, a.NamaDokter AS namadokter, COUNT(b.id) AS totalantrean, COUNT(b.id) - COUNT(b.WaktuCheckIn) AS sisaantrean,
       IFNULL((SELECT c.NomorAntrean FROM BPJS_Antrian c WHERE c.KodePoli = a.KodePoli AND c.KodeDokter = a.KodeDokter AND c.JamPraktek = a.JamPraktek AND c.TanggalPeriksa = date(@tanggalPeriksa)
               AND c.isBatal IS NULL AND c.WaktuCheckIn IS NOT NULL ORDER BY c.AngkaAntrean DESC LIMIT 1), '-') AS antreanpanggil,
       a.Kuota - IFNULL(SUM(b.JenisPasien = 'JKN'), 0) AS sisakuotajkn, a.Kuota AS kuotajkn,
       a.KuotaNonJkn - IFNULL(SUM(b.JenisPasien = 'NON JKN'), 0) AS sisakuotanonjkn, a.KuotaNonJkn AS kuotanonjkn, '' AS keterangan
FROM Antrian a
LEFT JOIN BPJS_Antrian b ON b.KodePoli = a.KodePoli AND b.KodeDokter = a.KodeDokter AND b.JamPraktek = a.JamPraktek AND b.TanggalPeriksa = date(@tanggalPeriksa) AND b.isBatal IS NULL
WHERE a.KodePoli = @kodePoli AND (@kodeDokter IS NULL OR a.KodeDokter = @kodeDokter) AND (@jamPraktek IS NULL OR a.JamPraktek = @jamPraktek)
GROUP BY a.KodePoli, a.KodeDokter, a.JamPraktek, a.NamaPoli, a.NamaDokter, a.Kuota, a.KuotaNonJkn;
