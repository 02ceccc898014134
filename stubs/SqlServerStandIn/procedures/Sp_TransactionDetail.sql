-- parameters: @CaseID
-- The billed lines of a visit: its medical procedures, and the drugs of the pharmacy depot.
select mp.category as Category, mp.TransactionDate as Transaction_Date, mp.Description, mp.Qty, mp.Charge, mp.Ppn
from MedicalProcedure mp
where mp.[Case ID] = @CaseID
union all
select 'PHARMACY DEPO', ad.TransactionDate, p.Description, ad.Qty, ad.Charge, ad.Ppn
from [Activity Drugs] ad join Pharmacy p on p.PharmacyCode = ad.DrugsID
where ad.[Case ID] = @CaseID
order by Transaction_Date;
