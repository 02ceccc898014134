// Stands in for the Admedika bridge (insurance host), at /admedika/bridge and /admedika/customer-host:
// checks each request's tokenAuth, SHA-256 hex of customerID:SHA256hex(security word):
// txnRequestDateTime:requestID:serviceID with the security word Admedika:SecurityWord, and answers
// for its service id: each "<name>Request" of txnData comes back as "<name>Response".
using Newtonsoft.Json.Linq;

namespace Hosts
{
    public static class Admedika
    {
        public static void MapAdmedika(this WebApplication app)
        {
            foreach (var path in new[] { "/admedika/bridge", "/admedika/customer-host" })
            {
                app.MapPost(path, async (HttpRequest request) =>
                {
                    var input = (JObject)JObject.Parse(await request.ReadBodyAsync())["input"];
                    var token = StandInHosts.Sha256Hex($"{input["customerID"]}:{StandInHosts.Sha256Hex(app.Configuration["Admedika:SecurityWord"] ?? "")}:{input["txnRequestDateTime"]}:{input["requestID"]}:{input["serviceID"]}");
                    var output = new JObject
                    {
                        ["serviceID"] = input["serviceID"],
                        ["customerID"] = input["customerID"],
                        ["requestID"] = input["requestID"],
                        ["txnResponseDateTime"] = DateTime.Now.ToString("yyyyMMddHHmmss"),
                    };
                    if (!string.Equals(token, (string)input["tokenAuth"], StringComparison.OrdinalIgnoreCase))
                    {
                        output["statusCode"] = "401";
                        output["statusDesc"] = "Invalid tokenAuth";
                        return Results.Content(new JObject { ["output"] = output }.ToString(), "application/json", null, 401);
                    }

                    var txnData = new JObject();
                    foreach (var part in (JObject)input["txnData"])
                    {
                        var answer = part.Value.DeepClone();
                        if (answer is JObject fields)
                            fields["serviceID"] = input["serviceID"];
                        // Each response part is the request part copied back with serviceID added,
                        // so the stub answers with what was sent, where the real host answers from
                        // its own records.
                        txnData[part.Key.Replace("Request", "Response")] = answer;
                    }
                    output["statusCode"] = "00";
                    output["statusDesc"] = "Success";
                    output["txnData"] = txnData;
                    return Results.Content(new JObject { ["output"] = output }.ToString(), "application/json");
                });
            }
        }
    }
}
