-- parameters: @caseId
-- The prescription of the visit: its patient, encounter and number of drugs.
SELECT c.[Case ID] AS caseId, pt.NIK AS patientNik, c.encounterSatusSehatId AS encounterId,
       strftime('%Y-%m-%d %H:%M:%S', c.[Intake Date]) AS authoredOn,
       (SELECT COUNT(*) FROM [Activity Drugs] ad WHERE ad.[Case ID] = c.[Case ID]) AS drugCount
FROM [Cases] c
JOIN [Patient] pt ON pt.PatientCode = c.PatientCode
WHERE c.[Case ID] = @caseId
