-- parameters: @type, @source, @documentId, @documentType, @referenceEntity, @referenceEntityId, @transactionId, @providerName, @sppaManagementCode, @formatMeasure, @dataContext, @AppToken, @qrContent, @qrPosition, @qrSize, @qrPrefix, @isReadyToReturn, @ErrorMessage
-- Saves a report job of the SPPA report service: the document to render (template, page setup, data) and its outbox message for the Stimulsoft renderer.
insert into DocumentOutput (documentId, [type], source, documentType, referenceEntity, referenceEntityId, transactionId, providerName, sppaManagementCode, formatMeasure, dataContext, status)
values (@documentId, @type, @source, @documentType, @referenceEntity, @referenceEntityId, @transactionId, @providerName, @sppaManagementCode, @formatMeasure, @dataContext, 'QUEUED');
insert into DocumentOutbox (documentId, provider, createdDate) values (@documentId, 'Stimulsoft', datetime('now', 'localtime'));
