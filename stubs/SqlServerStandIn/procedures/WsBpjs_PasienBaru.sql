-- parameters: @nomorkartu, @nik, @nomorkk, @nama, @jeniskelamin, @tanggallahir, @alamat, @kodeprop, @namaprop, @kodedati2, @namadati2, @kodekec, @namakec, @kodekel, @namakel, @rw, @rt, @nohp
-- Registers a new patient sent by Mobile JKN (also as WsBpjs_InfoPasienBaru, with @noHp) under the next medical record number.
SELECT raiserror('Data peserta sudah pernah dientrikan') WHERE EXISTS (SELECT 1 FROM Patient WHERE EmployeeID = @nomorkartu);
INSERT INTO Patient (PatientCode, NIK, EmployeeID, FirstName, Sex, BirthDate, CellPhone, Address)
SELECT printf('%06d', IFNULL(MAX(CAST(PatientCode AS INTEGER)), 0) + 1), @nik, @nomorkartu, @nama, @jeniskelamin, date(@tanggallahir), @nohp,
       @alamat || ' RT ' || @rt || ' RW ' || @rw || ', ' || @namakel || ', ' || @namakec || ', ' || @namadati2 || ', ' || @namaprop
FROM Patient;
