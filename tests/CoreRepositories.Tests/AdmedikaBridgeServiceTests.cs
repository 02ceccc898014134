/*
 * Checks the Admedika bridge service by parsing the JSON string each call returns and reading its
 * output object: a status code of "00" and the echoed transaction data. One service instance is
 * resolved per test-class instance from the shared fixture. Bodies that are malformed or lack
 * txnData are expected to throw a plain Exception with a fixed message.
 */
using CoreRepositories.Interfacases;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class AdmedikaBridgeServiceTests
    {
        private readonly IAdmedikaBridgeService service;

        public AdmedikaBridgeServiceTests(ServicesFixture fixture)
        {
            service = fixture.Service<IAdmedikaBridgeService>();
        }

        [Fact]
        public async Task HelloWorld_AnswersForCustomer()
        {
            var output = JObject.Parse(await service.HelloWorld("CUST01", "HELLO"))["output"];

            Assert.Equal("00", (string)output["statusCode"]);
            Assert.Equal("CUST01", (string)output["txnData"]["helloResponse"]["customerID"]);
        }

        [Fact]
        public async Task GeneralRequest_SendsTxnDataToEitherHost_OnOneInstance()
        {
            var body = "{\"txnData\":{\"eligibilityRequest\":{\"cardNo\":\"8001\"}}}";

            // Both values of customerHost go through the same service instance, so the choice of
            // host must not change the reply shape or break the second call.
            foreach (var customerHost in new[] { true, false })
            {
                var output = JObject.Parse(await service.GeneralRequest("CUST01", "ELIGIBILITY", customerHost, body))["output"];
                Assert.Equal("00", (string)output["statusCode"]);
                Assert.Equal("8001", (string)output["txnData"]["eligibilityResponse"]["cardNo"]);
                Assert.Equal("ELIGIBILITY", (string)output["txnData"]["eligibilityResponse"]["serviceID"]);
            }
        }

        [Fact]
        public async Task GeneralRequest_BodyWithoutTxnData_Throws()
        {
            Assert.Equal("bodyParam Txn Data Invalid", (await Assert.ThrowsAsync<Exception>(() => service.GeneralRequest("CUST01", "ELIGIBILITY", false, "{\"data\":{}}"))).Message);
            // The first body is valid JSON without txnData, and the second is not JSON at all, so
            // each must produce its own message.
            Assert.Equal("bodyParam must be a valid JSON string.", (await Assert.ThrowsAsync<Exception>(() => service.GeneralRequest("CUST01", "ELIGIBILITY", false, "{txnData"))).Message);
        }
    }
}
