-- parameters: @kodeBooking, @waktu
-- The patient has arrived: the booking is checked in at the given time (epoch milliseconds).
SELECT raiserror('Antrean tidak ditemukan atau sudah dibatalkan') WHERE NOT EXISTS (SELECT 1 FROM BPJS_Antrian WHERE kodebooking = @kodeBooking AND isBatal IS NULL);
UPDATE BPJS_Antrian SET WaktuCheckIn = @waktu WHERE kodebooking = @kodeBooking AND isBatal IS NULL;
