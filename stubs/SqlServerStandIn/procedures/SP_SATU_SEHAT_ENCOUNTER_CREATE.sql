-- parameters: @patientNik, @caseId, @type
-- The visit of the patient as a SatuSehat Encounter: class by the visit's category, its room's location, dates as text.
SELECT CASE WHEN @type LIKE '%IGD%' THEN 'EMER' WHEN @type LIKE '%INAP%' THEN 'IMP' ELSE 'AMB' END AS codeClass,
       CASE WHEN @type LIKE '%IGD%' THEN 'emergency' WHEN @type LIKE '%INAP%' THEN 'inpatient encounter' ELSE 'ambulatory' END AS displayClass,
       cat.SatuSehatLocationId AS locationId,
       c.[Category] AS ruangan,
       strftime('%Y-%m-%d %H:%M:%S', c.[Intake Date]) AS statusHistoryStart,
       strftime('%Y-%m-%d %H:%M:%S', c.[Closed Date]) AS statusHistoryEnd,
       'ATND' AS codeClassParticipant,
       'attender' AS displayClassParticipant,
       'arrived' AS status
FROM [Cases] c
JOIN [Patient] p ON p.PatientCode = c.PatientCode
LEFT JOIN [Category] cat ON cat.ActivityClass = c.[Category]
WHERE c.[Case ID] = @caseId AND p.NIK = @patientNik
