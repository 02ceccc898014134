-- parameters: @nomorkartu, @nik, @kodepoli, @tanggalperiksa, @keluhan, @kodedokter, @jampraktek, @norm, @nohp, @noKartu, @jenisKunjungan, @nomorReferensi
-- Mobile JKN (or the hospital for it, as WsBpjs_AmbilAntrean with @noKartu) takes a queue number: the next number of the poli on the date, within the JKN quota of the doctor's schedule (the first session of the day when no hours are given).
INSERT INTO BPJS_Antrian (kodebooking, JenisPasien, NomorKartu, NIK, NoHp, NoRM, KodePoli, TanggalPeriksa, KodeDokter, JamPraktek, Keluhan, JenisKunjungan, NomorReferensi, AngkaAntrean, NomorAntrean, EstimasiDilayani)
SELECT strftime('%Y%m%d', @tanggalperiksa) || upper(a.KodePoli) || printf('%03d', q.n), 'JKN', IFNULL(@nomorkartu, @noKartu), @nik, @nohp, @norm, a.KodePoli, date(@tanggalperiksa), a.KodeDokter,
       a.JamPraktek, @keluhan, @jenisKunjungan, @nomorReferensi, q.n, upper(a.KodePoli) || '-' || q.n,
       (strftime('%s', date(@tanggalperiksa) || ' ' || substr(a.JamPraktek, 1, 5)) + (q.n - 1) * 600) * 1000
FROM Antrian a, (SELECT IFNULL(MAX(AngkaAntrean), 0) + 1 AS n FROM BPJS_Antrian WHERE KodePoli = @kodepoli AND TanggalPeriksa = date(@tanggalperiksa)) q
WHERE a.KodePoli = @kodepoli AND a.KodeDokter = @kodedokter AND a.JamPraktek = IFNULL(@jampraktek, (SELECT MIN(JamPraktek) FROM Antrian WHERE KodePoli = @kodepoli AND KodeDokter = @kodedokter))
  AND CASE WHEN EXISTS (SELECT 1 FROM BPJS_Antrian WHERE NomorKartu = IFNULL(@nomorkartu, @noKartu) AND KodePoli = @kodepoli AND TanggalPeriksa = date(@tanggalperiksa) AND isBatal IS NULL)
           THEN raiserror('Nomor antrean hanya dapat diambil 1 kali pada tanggal dan poli yang sama')
           WHEN (SELECT COUNT(*) FROM BPJS_Antrian WHERE KodePoli = a.KodePoli AND KodeDokter = a.KodeDokter AND JamPraktek = a.JamPraktek AND TanggalPeriksa = date(@tanggalperiksa) AND JenisPasien = 'JKN' AND isBatal IS NULL) >= a.Kuota
           THEN raiserror('Kuota JKN pada tanggal dan poli tersebut telah habis')
           ELSE 1 END;
SELECT b.NomorAntrean AS nomorantrean, b.AngkaAntrean AS angkaantrean, b.kodebooking, b.NoRM AS norm, a.NamaPoli AS namapoli, a.NamaDokter AS namadokter, b.EstimasiDilayani AS estimasidilayani,
       a.Kuota - (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.KodeDokter = b.KodeDokter AND c.JamPraktek = b.JamPraktek AND c.TanggalPeriksa = b.TanggalPeriksa AND c.JenisPasien = 'JKN' AND c.isBatal IS NULL) AS sisakuotajkn, a.Kuota AS kuotajkn,
       a.KuotaNonJkn - (SELECT COUNT(*) FROM BPJS_Antrian c WHERE c.KodePoli = b.KodePoli AND c.KodeDokter = b.KodeDokter AND c.JamPraktek = b.JamPraktek AND c.TanggalPeriksa = b.TanggalPeriksa AND c.JenisPasien = 'NON JKN' AND c.isBatal IS NULL) AS sisakuotanonjkn, a.KuotaNonJkn AS kuotanonjkn,
       'Peserta harap 60 menit lebih awal guna pencatatan administrasi.' AS keterangan
FROM BPJS_Antrian b JOIN Antrian a ON a.KodePoli = b.KodePoli AND a.KodeDokter = b.KodeDokter AND a.JamPraktek = b.JamPraktek
WHERE b.id = last_insert_rowid() AND changes() = 1;
