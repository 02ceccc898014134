-- parameters: @kodepoli, @tanggalperiksa, @keterangan, @norm, @useridmobile
-- Cancels the user's booking in a poli on a date that is not checked in yet.
SELECT raiserror(CASE WHEN COUNT(*) = 0 THEN 'Antrean tidak ditemukan atau sudah dibatalkan' ELSE 'Pasien sudah check in, antrean tidak dapat dibatalkan' END)
FROM BPJS_Antrian WHERE isBatal IS NULL AND KodePoli = @kodepoli AND TanggalPeriksa = date(@tanggalperiksa) AND NoRM = @norm AND UserIdMobile = @useridmobile
HAVING COUNT(*) = 0 OR COUNT(WaktuCheckIn) > 0;
UPDATE BPJS_Antrian SET isBatal = 1, Keterangan = @keterangan WHERE isBatal IS NULL
    AND KodePoli = @kodepoli AND TanggalPeriksa = date(@tanggalperiksa) AND NoRM = @norm AND UserIdMobile = @useridmobile;
