-- parameters: @nomorKartu, @nik, @nomorKk, @nama, @jenisKelamin, @tanggalLahir, @noHp, @alamat, @kodeProp, @namaProp, @kodeDati2, @namaDati2, @kodeKec, @namaKec, @kodeKel, @namaKel, @rw, @rt
-- Registers a new patient sent by Mobile JKN under the next medical record number.
SELECT raiserror('Data peserta sudah pernah dientrikan') WHERE EXISTS (SELECT 1 FROM Patient WHERE EmployeeID = @nomorKartu);
INSERT INTO Patient (PatientCode, NIK, EmployeeID, FirstName, Sex, BirthDate, CellPhone, Address)
SELECT printf('%06d', IFNULL(MAX(CAST(PatientCode AS INTEGER)), 0) + 1), @nik, @nomorKartu, @nama, @jenisKelamin, date(@tanggalLahir), @noHp,
       @alamat || ' RT ' || @rt || ' RW ' || @rw || ', ' || @namaKel || ', ' || @namaKec || ', ' || @namaDati2 || ', ' || @namaProp
FROM Patient;
