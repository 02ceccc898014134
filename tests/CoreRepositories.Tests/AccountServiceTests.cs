/*
 * Exercises the account service's login and password-change paths against the shared database.
 * Each test inserts user rows under a fresh id from ServicesFixture.Id, resolves the service from
 * the fixture in hospital or clinic mode, and checks which credentials are accepted. A rejected
 * login is expected to throw ArgumentException, not to return null. In hospital mode the tests
 * expect the Pass column and a non-empty NIK to be required unless isMandatoryNik is false, while
 * clinic mode compares against the password column.
 */
using CoreRepositories.Interfacases;
using Xunit;

namespace CoreRepositories.Tests
{
    /// <summary>
    /// Joining the "services" collection gives every test class in it one shared ServicesFixture,
    /// and xUnit does not run those classes in parallel with each other.
    /// </summary>
    [Collection("services")]
    public class AccountServiceTests
    {
        private readonly ServicesFixture fixture;

        public AccountServiceTests(ServicesFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task LoginUserV2_HospitalModeChecksPassAndNik()
        {
            // A fresh id keeps these rows apart from other tests that write to the same userV2
            // table.
            var user = ServicesFixture.Id();
            await fixture.Execute("insert into userV2 (UserName, Pass, NIK) values (@user, 'rahasia', '3201010101010001')", new { user });
            // A second user, suffixed with x, has the same password but an empty NIK, so the NIK
            // check can be told apart from the password check.
            await fixture.Execute("insert into userV2 (UserName, Pass, NIK) values (@user, 'rahasia', '')", new { user = user + "x" });
            var account = fixture.Service<IAccountService>(isRumahSakit: true);

            var data = await account.LoginUserV2(user, "rahasia");

            Assert.Equal("3201010101010001", data.Nik);
            await Assert.ThrowsAsync<ArgumentException>(() => account.LoginUserV2(user, "salah"));
            // The right password with an empty NIK must fail while NIK is mandatory, and the next
            // line shows the same user logging in once isMandatoryNik is false.
            await Assert.ThrowsAsync<ArgumentException>(() => account.LoginUserV2(user + "x", "rahasia"));
            Assert.Equal(user + "x", (await account.LoginUserV2(user + "x", "rahasia", isMandatoryNik: false)).UserName);
        }

        [Fact]
        public async Task LoginUserV2_ClinicModeReadsPasswordColumn()
        {
            var user = ServicesFixture.Id();
            // Pass and password hold different values, so the test can show which column clinic
            // mode compares against.
            await fixture.Execute("insert into userV2 (UserName, Pass, password, NIK) values (@user, 'lama', 'klinik', '3201010101010002')", new { user });
            var account = fixture.Service<IAccountService>(isRumahSakit: false);

            Assert.Equal("3201010101010002", (await account.LoginUserV2(user, "klinik")).Nik);
            await Assert.ThrowsAsync<ArgumentException>(() => account.LoginUserV2(user, "lama"));
        }

        [Fact]
        public async Task ChangePasswordUserHeader_NewPasswordLogsIn()
        {
            var user = ServicesFixture.Id();
            await fixture.Execute("insert into userheader (UserName, password) values (@user, 'lama')", new { user });
            var account = fixture.Service<IAccountService>();
            Assert.Equal(user, (await account.LoginUserHeader(user, "lama")).UserName);

            Assert.True(await account.ChangePasswordUserHeader(user, "baru"));

            Assert.Equal(user, (await account.LoginUserHeader(user, "baru")).UserName);
            // After the change the old password must be rejected.
            await Assert.ThrowsAsync<ArgumentException>(() => account.LoginUserHeader(user, "lama"));
        }
    }
}
