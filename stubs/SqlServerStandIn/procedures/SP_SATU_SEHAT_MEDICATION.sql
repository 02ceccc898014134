-- parameters: @caseId
-- The drugs given in the visit.
SELECT ad.TransactionID AS transactionId, p.PharmacyCode AS pharmacyCode, p.Description AS description,
       p.PharmacyType AS pharmacyType, p.PharmacyUnit AS pharmacyUnit, p.BZACode AS kfaCode
FROM [Activity Drugs] ad
JOIN [Pharmacy] p ON p.PharmacyCode = ad.DrugsID
WHERE ad.[Case ID] = @caseId
