-- parameters: @kodePoli, @kodedokter, @tanggalPeriksa, @jamPraktek, @noKartu, @nik, @noHp, @noRm, @jenisKunjungan, @nomorReferensi
-- The hospital takes a queue number for Mobile JKN: the next number of the poli on the date, within the doctor's JKN quota.
INSERT INTO BPJS_Antrian (kodebooking, JenisPasien, NomorKartu, NIK, NoHp, NoRM, KodePoli, TanggalPeriksa, KodeDokter, JamPraktek, JenisKunjungan, NomorReferensi, AngkaAntrean, NomorAntrean, EstimasiDilayani)
SELECT strftime('%Y%m%d', @tanggalPeriksa) || upper(a.KodePoli) || printf('%03d', q.n), 'JKN', @noKartu, @nik, @noHp, @noRm, a.KodePoli, date(@tanggalPeriksa), a.KodeDokter,
       IFNULL(@jamPraktek, a.JamPraktek), @jenisKunjungan, @nomorReferensi, q.n, upper(a.KodePoli) || '-' || q.n,
       (strftime('%s', date(@tanggalPeriksa) || ' ' || substr(IFNULL(@jamPraktek, a.JamPraktek), 1, 5)) + (q.n - 1) * 600) * 1000
FROM Antrian a, (SELECT IFNULL(MAX(AngkaAntrean), 0) + 1 AS n FROM BPJS_Antrian WHERE KodePoli = @kodePoli AND TanggalPeriksa = date(@tanggalPeriksa)) q
WHERE a.KodePoli = @kodePoli AND a.KodeDokter = @kodedokter
  AND CASE WHEN EXISTS (SELECT 1 FROM BPJS_Antrian WHERE NomorKartu = @noKartu AND KodePoli = @kodePoli AND TanggalPeriksa = date(@tanggalPeriksa) AND isBatal IS NULL)
           THEN raiserror('Nomor antrean hanya dapat diambil 1 kali pada tanggal dan poli yang sama')
           WHEN (SELECT COUNT(*) FROM BPJS_Antrian WHERE KodePoli = a.KodePoli AND KodeDokter = a.KodeDokter AND TanggalPeriksa = date(@tanggalPeriksa) AND JenisPasien = 'JKN' AND isBatal IS NULL) >= a.Kuota
           THEN raiserror('Kuota JKN pada tanggal dan poli tersebut telah habis')
           ELSE 1 END;
SELECT b.NomorAntrean AS nomorantrean, b.AngkaAntrean AS angkaantrean, b.kodebooking, b.NoRM AS norm, a.NamaPoli AS namapoli, a.NamaDokter AS namadokter, b.EstimasiDilayani AS estimasidilayani,
       a.Kuota - (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.KodeDokter = b.KodeDokter AND c.TanggalPeriksa = b.TanggalPeriksa AND c.JenisPasien = 'JKN' AND c.isBatal IS NULL) AS sisakuotajkn, a.Kuota AS kuotajkn,
       a.KuotaNonJkn - (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.KodeDokter = b.KodeDokter AND c.TanggalPeriksa = b.TanggalPeriksa AND c.JenisPasien = 'NON JKN' AND c.isBatal IS NULL) AS sisakuotanonjkn, a.KuotaNonJkn AS kuotanonjkn,
       'Peserta harap 60 menit lebih awal guna pencatatan administrasi.' AS keterangan
FROM BPJS_Antrian b JOIN Antrian a ON a.KodePoli = b.KodePoli AND a.KodeDokter = b.KodeDokter
WHERE b.id = last_insert_rowid() AND changes() = 1;
