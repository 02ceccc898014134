-- parameters: @kodepoli, @tanggalperiksa, @keluhan, @kodedokter, @norm, @useridmobile, @jampraktek
-- A patient without JKN takes a queue number: the next number of the poli on the date, within the non-JKN quota of the doctor's schedule (the first session of the day when no hours are given).
INSERT INTO BPJS_Antrian (kodebooking, JenisPasien, NoRM, UserIdMobile, KodePoli, TanggalPeriksa, KodeDokter, JamPraktek, Keluhan, AngkaAntrean, NomorAntrean, EstimasiDilayani)
SELECT strftime('%Y%m%d', @tanggalperiksa) || upper(a.KodePoli) || printf('%03d', q.n), 'NON JKN', @norm, @useridmobile, a.KodePoli, date(@tanggalperiksa), a.KodeDokter,
       a.JamPraktek, @keluhan, q.n, upper(a.KodePoli) || '-' || q.n,
       (strftime('%s', date(@tanggalperiksa) || ' ' || substr(a.JamPraktek, 1, 5)) + (q.n - 1) * 600) * 1000
FROM Antrian a, (SELECT IFNULL(MAX(AngkaAntrean), 0) + 1 AS n FROM BPJS_Antrian WHERE KodePoli = @kodepoli AND TanggalPeriksa = date(@tanggalperiksa)) q
WHERE a.KodePoli = @kodepoli AND a.KodeDokter = @kodedokter AND a.JamPraktek = IFNULL(@jampraktek, (SELECT MIN(JamPraktek) FROM Antrian WHERE KodePoli = @kodepoli AND KodeDokter = @kodedokter))
  AND CASE WHEN EXISTS (SELECT 1 FROM BPJS_Antrian WHERE NoRM = @norm AND KodePoli = @kodepoli AND TanggalPeriksa = date(@tanggalperiksa) AND isBatal IS NULL)
           THEN raiserror('Nomor antrean hanya dapat diambil 1 kali pada tanggal dan poli yang sama')
           WHEN (SELECT COUNT(*) FROM BPJS_Antrian WHERE KodePoli = a.KodePoli AND KodeDokter = a.KodeDokter AND JamPraktek = a.JamPraktek AND TanggalPeriksa = date(@tanggalperiksa) AND JenisPasien = 'NON JKN' AND isBatal IS NULL) >= a.KuotaNonJkn
           THEN raiserror('Kuota non JKN pada tanggal dan poli tersebut telah habis')
           ELSE 1 END;
SELECT b.NomorAntrean AS nomorantrean, b.AngkaAntrean AS angkaantrean, b.kodebooking, b.NoRM AS norm, a.NamaPoli AS namapoli, a.NamaDokter AS namadokter, b.EstimasiDilayani AS estimasidilayani,
       a.KuotaNonJkn - (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.KodeDokter = b.KodeDokter AND c.JamPraktek = b.JamPraktek AND c.TanggalPeriksa = b.TanggalPeriksa AND c.JenisPasien = 'NON JKN' AND c.isBatal IS NULL) AS sisakuotanonjkn,
       a.KuotaNonJkn AS kuotanonjkn, '' AS keterangan
FROM BPJS_Antrian b JOIN Antrian a ON a.KodePoli = b.KodePoli AND a.KodeDokter = b.KodeDokter AND a.JamPraktek = b.JamPraktek
WHERE b.id = last_insert_rowid() AND changes() = 1;
