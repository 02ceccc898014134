-- Tables and views of the hospital database that the library reads and writes: only the
-- columns its queries use, spelled as the queries spell them.

-- Logins
CREATE TABLE [userV2] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [UserName] varchar(100),
    [Pass] varchar(100),
    [password] varchar(100),
    [NIK] varchar(20)
);

CREATE TABLE [userheader] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [UserName] varchar(100),
    [password] varchar(100)
);

-- SatuSehat
CREATE TABLE [SatuSehatCredential] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [organizationId] varchar(100),
    [clientKey] varchar(200),
    [clientSecret] varchar(200),
    [baseUrl] varchar(300),
    [authUrl] varchar(300),
    [environment] varchar(50),
    [latitude] varchar(50),
    [longitude] varchar(50),
    [postalCode] varchar(20),
    [addressLine] varchar(300),
    [city] varchar(100),
    [provincyCode] varchar(20),
    [cityCode] varchar(20),
    [districtCode] varchar(20),
    [villageCode] varchar(20),
    [country] varchar(10)
);

CREATE TABLE [SystemConfiguration] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [key] varchar(100),
    [sysvalue] varchar(max),
    [expiredTime] smallint,
    [updatedDate] datetime
);

CREATE TABLE [SatuSehatLog] (
    [satuSehatLogId] int IDENTITY(1,1) PRIMARY KEY,
    [status] varchar(50),
    [api] varchar(300),
    [description] varchar(max),
    [ipAddress] varchar(50),
    [request] varchar(max),
    [response] varchar(max),
    [module] varchar(100),
    [caseId] varchar(50),
    [satuSehatId] varchar(100),
    [createdBy] varchar(100),
    [createdDate] datetime DEFAULT GETDATE(),
    [createTime] datetime,
    [IdSsNikPasien] varchar(100),
    [IdSsEncounter] varchar(100),
    [IdSsNikDokter] varchar(100),
    [JwtId] varchar(100)
);

-- Visits and their records
CREATE TABLE [Category] (
    [ActivityClass] varchar(50),
    [SatuSehatLocationId] varchar(100)
);

CREATE TABLE [Patient] (
    [PatientCode] varchar(50) PRIMARY KEY,
    [NIK] varchar(20),
    [CellPhone] varchar(30),
    [EmployeeID] varchar(20),
    [FirstName] varchar(100),
    [Sex] varchar(1),
    [BirthDate] datetime,
    [Address] varchar(300)
);

CREATE TABLE [Cases] (
    [Case ID] varchar(50) PRIMARY KEY,
    [PatientCode] varchar(50),
    [Category] varchar(50),
    [Room] varchar(100),
    [Description] varchar(300),
    [Intake Date] datetime,
    [Closed Date] datetime,
    [Case Status] varchar(50),
    [Presenting Problem] varchar(300),
    [isSatuSehat] bit,
    [encounterSatusSehatId] varchar(100),
    [Intake Time] varchar(10),
    [Class] varchar(20),
    [NoSEP] varchar(50),
    [CompanyCode] varchar(50),
    [KODE] varchar(50),
    [DoctIncharge] int,
    [Closed Time] varchar(10),
    [PatientSource] varchar(300),
    [Doctor ID] varchar(50),
    [JwtId] varchar(100),
    [UpdateStatusCode] bit,
    [ReasonBPJS] varchar(300),
    [PlanNo] varchar(30)
);

CREATE TABLE [CaseDetail] (
    [Case ID] varchar(50),
    [Suhu] varchar(20)
);

CREATE TABLE [ICD9] (
    [ICD_CODE] varchar(20) PRIMARY KEY,
    [Alias] varchar(20),
    [Descrption] varchar(300)
);

CREATE TABLE [erm_header] (
    [id_header] int IDENTITY(1,1) PRIMARY KEY,
    [case_id] varchar(50)
);

CREATE TABLE [erm_pemeriksaan] (
    [id_erm] int,
    [keluhan] varchar(max),
    [pemeriksaan_fisik] varchar(max),
    [diagnosa_primer] varchar(300),
    [dirujuk_ke] varchar(300),
    [tanggal_post] datetime,
    [tindak_lanjut] varchar(300)
);

CREATE TABLE [erm_pemeriksaan_fisik] (
    [case_id] varchar(50),
    [diagnosa_primer] varchar(300),
    [keluhan_utama] varchar(max),
    [pemeriksaan_fisik] varchar(max),
    [alergi] varchar(300),
    [alergiUdara] varchar(300),
    [alergiMakan] varchar(300),
    [alergiObat] varchar(300),
    [instansi_tujuan] varchar(300),
    [createdDate] datetime,
    [tindak_lanjut] varchar(300)
);

CREATE TABLE [erm_anamnesis] (
    [case_id] varchar(50),
    [Suhu] varchar(20),
    [alergi] varchar(300),
    [alergi_obat] varchar(300)
);

-- Pharmacy
CREATE TABLE [Pharmacy] (
    [PharmacyCode] varchar(50) PRIMARY KEY,
    [Description] varchar(300),
    [PharmacyType] varchar(50),
    [PharmacyUnit] varchar(50),
    [BZACode] varchar(50),
    [LastPricePurchase] decimal(18,2)
);

CREATE TABLE [Activity Drugs] (
    [TransactionID] int IDENTITY(1,1) PRIMARY KEY,
    [Case ID] varchar(50),
    [DrugsID] varchar(50),
    [Qty] int,
    [Charge] decimal(18,2),
    [Ppn] decimal(18,2),
    [TransactionDate] datetime
);

-- BPJS credentials and service addresses (BPJS_ID_Develop: the sandbox's)
CREATE TABLE [BPJS_ID] (
    [ConsID] varchar(50),
    [ConsSecret] varchar(100),
    [KodePPK] varchar(50),
    [URLVclaim] varchar(300),
    [UkVclaim] varchar(100),
    [URLAntrean] varchar(300),
    [UKAntrean] varchar(100),
    [URLAplicares] varchar(300),
    [URLApotek] varchar(300),
    [UkApotek] varchar(100),
    [URLICare] varchar(300),
    [LinkWS] varchar(300),
    [Username] varchar(100),
    [Password] varchar(100),
    [KodeAplikasi] varchar(50),
    [XUsername] varchar(100),
    [XPassword] varchar(100)
);

CREATE TABLE [BPJS_ID_Develop] (
    [ConsID] varchar(50),
    [ConsSecret] varchar(100),
    [KodePPK] varchar(50),
    [URLVclaim] varchar(300),
    [UkVclaim] varchar(100),
    [URLAntrean] varchar(300),
    [UKAntrean] varchar(100),
    [URLAplicares] varchar(300),
    [URLApotek] varchar(300),
    [UkApotek] varchar(100),
    [URLICare] varchar(300),
    [LinkWS] varchar(300),
    [Username] varchar(100),
    [Password] varchar(100),
    [KodeAplikasi] varchar(50),
    [XUsername] varchar(100),
    [XPassword] varchar(100)
);

-- Documents sent for e-signing
CREATE TABLE [DocumentSign] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [caseId] varchar(50),
    [reference] varchar(100),
    [status] varchar(50),
    [desc] varchar(300),
    [flag] varchar(50),
    [path] varchar(500),
    [vendorUrl] varchar(500),
    [notificationDate] datetime,
    [createDate] datetime DEFAULT GETDATE()
);

-- E-Klaim claims: payers, doctors, rooms, charges, the INA-CBG resume and grouping, code lists, activity log
CREATE TABLE [Company] (
    [CompanyCode] varchar(50) PRIMARY KEY,
    [CompanyName] varchar(200)
);

CREATE TABLE [Perusahaan] (
    [KODE] varchar(50) PRIMARY KEY
);

CREATE TABLE [Doctor] (
    [DoctorID] int IDENTITY(1,1) PRIMARY KEY,
    [FirstName] varchar(200),
    [NoSIP] varchar(100),
    [EmailSign] varchar(200),
    [KeywordSign] varchar(200),
    [PinSign] varchar(50)
);

CREATE TABLE [Room] (
    [CaseID] varchar(50),
    [Category] varchar(50)
);

CREATE TABLE [Transaction] (
    [TransactionID] int IDENTITY(1,1) PRIMARY KEY,
    [Case ID] varchar(50),
    [Charge] decimal(18,2),
    [Category] varchar(100),
    [Description] varchar(300),
    [Qty] decimal(18,2),
    [DoctorID] int,
    [TransactionDate] datetime,
    [RefNo] varchar(50)
);

CREATE VIEW [VTotalChargePerCase] AS
    SELECT [Case ID], SUM([Charge]) AS total FROM [Transaction] GROUP BY [Case ID];

CREATE VIEW [v_age] AS
    SELECT [PatientCode] AS patientcode, DATEDIFF(day, [BirthDate], GETDATE()) AS umur FROM [Patient];

CREATE TABLE [ResumeINACBG] (
    [case id] varchar(50) PRIMARY KEY,
    [status] varchar(50),
    [StatusInacbg] varchar(50),
    [StatusIdrg] varchar(50),
    [diagnosa] varchar(500),
    [prosedur] varchar(500)
);

CREATE TABLE [bpjs_charge] (
    [caseid] varchar(50) PRIMARY KEY,
    [harirawat] int,
    [BiayaINA] decimal(18,2),
    [keterangan] varchar(300),
    [KodeCBG] varchar(50),
    [DeskripsiCBG] varchar(300),
    [TarifLow] decimal(18,2),
    [TarifHigh] decimal(18,2),
    [Diagnosa] varchar(500),
    [Prosedur] varchar(500),
    [special_procedure] varchar(300),
    [special_procedure_desc] varchar(max),
    [special_prosthesis] varchar(300),
    [special_prosthesis_desc] varchar(max),
    [special_investigation] varchar(300),
    [special_investigation_desc] varchar(max),
    [special_drug] varchar(300),
    [special_drug_desc] varchar(max)
);

CREATE TABLE [Inacbg_icd9_new] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [Code] varchar(20),
    [Code2] varchar(20),
    [Description] varchar(500),
    [ValidCode] varchar(5),
    [System] varchar(50)
);

CREATE TABLE [Idrg_im] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [Code] varchar(20),
    [Code2] varchar(20),
    [Description] varchar(500),
    [ValidCode] varchar(5),
    [AccPdx] varchar(5),
    [System] varchar(50)
);

CREATE TABLE [TLOG] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [sKey] varchar(50),
    [sAction] varchar(100),
    [dDate] datetime,
    [sTime] datetime,
    [sUser] varchar(100),
    [sCompName] varchar(100),
    [sTableName] varchar(100),
    [sActivity] varchar(max)
);

-- Partners (Sertisign e-signing): their credentials and addresses
CREATE TABLE [ThirdPartyConfiguration] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [Module] varchar(50),
    [ConfigName] varchar(100),
    [ConfigValue] varchar(500)
);

-- Clinic cashier, doctors and purchase orders (E-PO): ClinicService, DoctorService, EpoService
CREATE TABLE [MedicalProcedure] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [Case ID] varchar(50),
    [category] varchar(100),
    [Description] varchar(300),
    [Qty] int,
    [Charge] decimal(18,2),
    [Ppn] decimal(18,2),
    [TransactionDate] datetime
);

CREATE TABLE [Payment] (
    [ID] int IDENTITY(1,1) PRIMARY KEY,
    [Invoice ID] varchar(50),
    [Case ID] varchar(50),
    [PatientName] varchar(300),
    [PaidBy] varchar(300),
    [AmountTotal] decimal(18,2),
    [UserCreated] varchar(100),
    [DateCreated] datetime DEFAULT GETDATE()
);

CREATE TABLE [Vendor] (
    [IdVendor] varchar(50) PRIMARY KEY,
    [NamaVendor] varchar(300)
);

CREATE TABLE [POUmum_Header] (
    [sPONO] varchar(50) PRIMARY KEY,
    [dPODate] datetime,
    [sVendorID] varchar(50),
    [Approved] bit,
    [TglApproved] datetime,
    [UserApproved] varchar(100),
    [WaktuApproved] datetime,
    [Confirm] bit,
    [UserConfirm] varchar(100),
    [WaktuConfirm] datetime,
    [UserUbah] varchar(100),
    [WaktuUbah] datetime
);

CREATE TABLE [POUmum_Detail] (
    [sPONO] varchar(50),
    [sIDProduk] varchar(50),
    [fPrice] float,
    [fDisc] float,
    [fQty] float,
    [sUnit] varchar(50),
    [Ket] varchar(500)
);

CREATE TABLE [Product_InvATK] (
    [IDProduk] varchar(50) PRIMARY KEY,
    [NamaProduk] varchar(300)
);

CREATE TABLE [PO_Header] (
    [NoPO] varchar(50) PRIMARY KEY,
    [Tanggal] datetime,
    [Vendor] varchar(50),
    [Approved] bit,
    [TglApproved] datetime,
    [UserApproved] varchar(100),
    [WaktuApproved] datetime,
    [Confirm] bit,
    [UserConfirm] varchar(100),
    [WaktuConfirm] datetime,
    [UserUbah] varchar(100),
    [WaktuUbah] datetime
);

CREATE TABLE [PO_Rincian] (
    [NoPO] varchar(50),
    [KodeProduk] varchar(50),
    [Quantity] decimal(18,2),
    [Satuan] varchar(50),
    [fDisc] float,
    [stock] decimal(18,2),
    [Ket] varchar(500)
);

-- Purchase units of a pharmacy product, with the price per unit
CREATE TABLE [RincianSatuan] (
    [KodeProduk] varchar(50),
    [SatuanRincian] varchar(50),
    [fPurchasePrice] float
);

-- Stock movements of a product in a depot (read by Sp_SisaStokPO)
CREATE TABLE [KartuStok] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [KodeProduk] varchar(50),
    [Depo] varchar(50),
    [Tanggal] datetime,
    [Masuk] decimal(18,2),
    [Keluar] decimal(18,2)
);

-- Mobile JKN and non-JKN queues (MobileJknService, MobileJknServiceHospital, MobileNonJknService)
CREATE TABLE [Antrian] (
    [KodePoli] varchar(20),
    [NamaPoli] varchar(100),
    [KodeDokter] varchar(20),
    [NamaDokter] varchar(100),
    [JamPraktek] varchar(20),
    [Kuota] int,
    [KuotaNonJkn] int
);

CREATE TABLE [BPJS_Antrian] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [kodebooking] varchar(50),
    [JenisPasien] varchar(10),
    [NomorKartu] varchar(20),
    [NIK] varchar(20),
    [NoHp] varchar(20),
    [NoRM] varchar(50),
    [UserIdMobile] varchar(50),
    [KodePoli] varchar(20),
    [TanggalPeriksa] datetime,
    [KodeDokter] varchar(20),
    [JamPraktek] varchar(20),
    [JenisKunjungan] int,
    [NomorReferensi] varchar(50),
    [Keluhan] varchar(300),
    [AngkaAntrean] int,
    [NomorAntrean] varchar(20),
    [EstimasiDilayani] bigint,
    [isBatal] bit,
    [Keterangan] varchar(300),
    [WaktuCheckIn] bigint,
    [CreatedDate] datetime DEFAULT GETDATE()
);

CREATE TABLE [JadwalOperasi] (
    [kodebooking] varchar(50),
    [TanggalOperasi] datetime,
    [JenisTindakan] varchar(300),
    [KodePoli] varchar(20),
    [NamaPoli] varchar(100),
    [Terlaksana] bit,
    [NoPeserta] varchar(20),
    [LastUpdate] datetime
);

CREATE TABLE [BPJS_log] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [request] varchar(max),
    [response] varchar(max),
    [createdDate] datetime,
    [module] varchar(100),
    [url] varchar(500),
    [headerRequest] varchar(max),
    [methodType] varchar(10)
);

-- SatuSehat service (resume medis from complaints, outpatient SatuSehat ids, SNOMED mappings)
CREATE TABLE [keluhan] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [caseid] varchar(50),
    [tanggal] datetime,
    [waktu] datetime,
    [keluhan] varchar(max),
    [subyektipe] varchar(50),
    [statusmeresume] int,
    [ekstensi] varchar(max),
    [updatedate] datetime
);

CREATE TABLE [keluhanobjekrelasi] (
    [keluhanid] int,
    [objekid] int,
    [statusmeresume] int
);

CREATE TABLE [diagnosa] (
    [id] int IDENTITY(1,1) PRIMARY KEY
);

CREATE TABLE [anamnesas] (
    [id] int PRIMARY KEY,
    [tanggal] datetime,
    [waktu] datetime,
    [subject] varchar(max),
    [objective] varchar(max),
    [compositorprintname] varchar(50)
);

CREATE TABLE [practitioner] (
    [nik] varchar(20),
    [ihsnumber] varchar(50)
);

CREATE TABLE [CaseRajal] (
    [CaseId] varchar(50) PRIMARY KEY,
    [IsDeleted] bit,
    [IdSsNikPasien] varchar(100),
    [IdSsEncounter] varchar(100),
    [IdSsNikDokter] varchar(100),
    [UpdateTime] datetime,
    [UpdateBy] varchar(100)
);

CREATE TABLE [SnomedIcd10] (
    [icd10] varchar(20) PRIMARY KEY,
    [snomedCode] varchar(50),
    [snomedDisplay] varchar(300)
);

CREATE TABLE [SnomedObservation] (
    [status] varchar(50),
    [interpretation] varchar(300),
    [hasilukur] varchar(300),
    [snomedCode] varchar(50),
    [snomedDisplay] varchar(300)
);

-- E-Klaim documents (A): control letters, transfer forms, pathology and laboratory results
CREATE TABLE [ControlSchedule] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [NoSuratKontrol] varchar(50),
    [DoctorID] int,
    [noKartu] varchar(20),
    [DateSchedule] datetime,
    [TimeSchedule] varchar(10),
    [KlinikName] varchar(100),
    [diagnosa] varchar(300),
    [tglBuat] datetime DEFAULT GETDATE()
);

CREATE TABLE [FormulirTransfer] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [ruang_asal] varchar(100),
    [tujuan] varchar(100),
    [diagnosa1] varchar(300),
    [tanggal_pindah] varchar(10),
    [jam_pindah] varchar(10),
    [pengantar_rawat] bit,
    [ket_pengantar_rawat] varchar(300),
    [sep] bit,
    [ket_sep] varchar(300),
    [resep] bit,
    [ket_resep] varchar(300),
    [depo] bit,
    [ket_depo] varchar(300),
    [gelang] bit,
    [ket_gelang] varchar(300),
    [persiapan_lain] bit,
    [ket_persiapan_lain] varchar(300),
    [konsul_dpjp] bit,
    [ket_konsul_dpjp] varchar(300),
    [konsulan_dokter] bit,
    [ket_konsulan_dokter] varchar(300),
    [kesiapan_ruangan] bit,
    [ket_kesiapan_ruangan] varchar(300),
    [o2] bit,
    [ket_o2] varchar(300),
    [nerima_telpon] bit,
    [ket_nerima_telpon] varchar(300),
    [oksigen_portable] bit,
    [ket_oksigen_portable] varchar(300),
    [monitor_portable] bit,
    [ket_monitor_portable] varchar(300),
    [alkes] bit,
    [ket_alkes] varchar(300),
    [kursi_roda] bit,
    [ket_kursi_roda] varchar(300),
    [ekg] bit,
    [ket_ekg] varchar(300),
    [rontgen] bit,
    [ket_rontgen] varchar(300),
    [lab] bit,
    [ket_lab] varchar(300),
    [usg] bit,
    [ket_usg] varchar(300),
    [hasil_lain] bit,
    [ket_hasil_lain] varchar(300)
);

CREATE TABLE [UnitLab] (
    [ReffNo] varchar(50) PRIMARY KEY,
    [NamaUnit] varchar(100)
);

CREATE TABLE [PatologiAnatomi] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [noLab] varchar(50),
    [ReffNo] varchar(50),
    [tglReg] varchar(20),
    [jamTerimaBahan] varchar(10),
    [caraBayar] varchar(100),
    [tglLahir_umur] varchar(30),
    [room] varchar(100),
    [ketKlinik] varchar(max),
    [diagKlinik] varchar(max),
    [makroskopik] varchar(max),
    [mikroskopik] varchar(max),
    [kesimpulan] varchar(max),
    [saran] varchar(max),
    [tglRilisHasil] varchar(20)
);

CREATE TABLE [HasilLaboratorium] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [TransactionID] int,
    [noLab] varchar(50),
    [tglRegistrasi] datetime,
    [tglSelesai] datetime,
    [dokterReader] varchar(200),
    [kelPemeriksaan] varchar(100),
    [tarifName] varchar(200),
    [namaPemeriksaan] varchar(200),
    [hasil] varchar(100),
    [satuan] varchar(50),
    [nilaiRujukan] varchar(100),
    [metodePeriksa] varchar(100),
    [flagHl] varchar(5),
    [catatanGlobal] varchar(max)
);

-- E-Klaim documents (B): operation reports, radiology notes, SEPs kept per case, medical resumes, SPRI letters
CREATE TABLE [LaporanOperasi] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [tanggalOperasi] varchar(20),
    [tanggal] datetime,
    [tanggalSelesai] datetime,
    [estimasi] varchar(50),
    [diagnosa] varchar(300),
    [jenisOperasi] varchar(200),
    [teamPelaksana] varchar(500),
    [kesimpulan] varchar(max),
    [dokterTtd] int
);

CREATE TABLE [HasilRadiologi] (
    [TransactionID] int PRIMARY KEY,
    [notes] varchar(max)
);

CREATE TABLE [SepBpjs] (
    [CaseID] varchar(50) PRIMARY KEY,
    [jsProsesSep] varchar(max),
    [jsSep] varchar(max)
);

CREATE TABLE [ResumeMedis] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [kategori] varchar(10),
    [doctorId] varchar(20),
    [asal] varchar(200),
    [tujuan] varchar(200),
    [pernahDirawat] varchar(100),
    [SakitYangSama] varchar(100),
    [Operasi] varchar(200),
    [PenyakitKeluarga] varchar(200),
    [keluhan] varchar(max),
    [indikasi] varchar(max),
    [pemeriksaanFisikMasuk] varchar(max),
    [pemeriksaanFisik] varchar(max),
    [gcs_saat_masuk] varchar(10),
    [td_saat_masuk] varchar(20),
    [fnadi_saat_masuk] varchar(10),
    [fnafas_saat_masuk] varchar(10),
    [suhu_saat_masuk] varchar(10),
    [bb_saat_masuk] varchar(10),
    [spo_saat_masuk] varchar(10),
    [gcs_saat_keluar] varchar(10),
    [td_saat_keluar] varchar(20),
    [fnadi_saat_keluar] varchar(10),
    [fnafas_saat_keluar] varchar(10),
    [suhu_saat_keluar] varchar(10),
    [bb_saat_keluar] varchar(10),
    [spo_saat_keluar] varchar(10),
    [tb] varchar(10),
    [keadaan_keluar] varchar(100),
    [cara_keluar] varchar(100),
    [tindak_lanjut] varchar(200),
    [tanggal_tindak_lanjut] varchar(20),
    [tindakan] varchar(max),
    [dateTimeIn] varchar(20),
    [dateTimeOut] varchar(20),
    [signDate] varchar(20)
);

CREATE TABLE [DiagnosaMedis] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [kategori] varchar(50),
    [icdCode] varchar(20),
    [deskripsi_teks] varchar(300)
);

CREATE TABLE [SPRI] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [CaseID] varchar(50),
    [dokter_yang_mengirim] int,
    [dirawatOleh] int,
    [indikasi] varchar(300),
    [diagnosa] varchar(300),
    [pesan_kepada] varchar(100),
    [tanggalrencanainap] varchar(20),
    [rawatdi] varchar(100),
    [roomreservation] varchar(100),
    [o2] varchar(20),
    [kebutuhanpelayanan] varchar(200),
    [kelasdiminta] varchar(20),
    [diterima_oleh] varchar(100),
    [tglPembuatan] datetime
);

-- E-Klaim documents from other systems: AHIS (cases, patients, doctors, users of the anamnesis service) and the SPPA report jobs
CREATE TABLE [ahis_case] (
    [id] int PRIMARY KEY,
    [pk_paciente] int,
    [pje] int,
    [pje_operasi] int,
    [no_spr_jam] varchar(50)
);

CREATE TABLE [ahis_patient] (
    [id] int PRIMARY KEY,
    [name] varchar(200),
    [no_mr] varchar(50),
    [BPJSNumber] varchar(20),
    [registration_user] int
);

CREATE TABLE [ahis_case_detail] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [case_id] varchar(50),
    [is_diagnose] bit,
    [diagnose_type] varchar(5),
    [confirmation] varchar(20),
    [period] datetime
);

CREATE TABLE [ahis_doctor] (
    [id] int PRIMARY KEY,
    [user] int
);

CREATE TABLE [ahis_user] (
    [id] int PRIMARY KEY,
    [name] varchar(200)
);

CREATE TABLE [DocumentOutput] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [documentId] varchar(200),
    [type] varchar(100),
    [source] varchar(50),
    [documentType] varchar(100),
    [referenceEntity] varchar(100),
    [referenceEntityId] varchar(100),
    [transactionId] varchar(100),
    [providerName] varchar(100),
    [sppaManagementCode] varchar(100),
    [formatMeasure] varchar(max),
    [dataContext] varchar(max),
    [status] varchar(20)
);

CREATE TABLE [DocumentOutbox] (
    [id] int IDENTITY(1,1) PRIMARY KEY,
    [documentId] varchar(200),
    [provider] varchar(50),
    [createdDate] datetime
);
