/*
 * Checks that IDoctorService lists one doctor or all of them, and that UpdateDoctor saves the
 * signing email, keyword and PIN that a later read returns.
 */
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class DoctorServiceTests
    {
        private readonly ServicesFixture fixture;

        public DoctorServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task GetAllDoctor_OneOrAll_AndUpdateDoctorSavesSigning()
        {
            // A fresh database gives the two inserted doctors the ids 1 and 2, which the calls
            // below rely on.
            var database = ServicesFixture.NewDatabase();
            await fixture.Execute("insert into Doctor (EmailSign) values ('a@rs.id'), ('b@rs.id')", database: database);
            var doctors = fixture.Services(database: database).GetRequiredService<IDoctorService>();

            // An empty id returns every doctor, here the two just inserted.
            Assert.Equal(2, ((List<dynamic>)await doctors.GetAllDoctor("")).Count);
            // The arguments after the id are the email, the signing keyword and the PIN, in that
            // order, as the reads below confirm.
            Assert.True(await doctors.UpdateDoctor("2", "dr.budi@rs.id", "Dokter Budi", "123456"));

            // A non-empty id narrows the list to exactly that doctor.
            var doctor = Assert.Single((List<dynamic>)await doctors.GetAllDoctor("2"));
            Assert.Equal(2, Convert.ToInt32(doctor.DoctorID));
            Assert.Equal("dr.budi@rs.id", (string)doctor.EmailSign);
            Assert.Equal("Dokter Budi", (string)doctor.KeywordSign);
            Assert.Equal("123456", (string)doctor.PinSign);
        }
    }
}
