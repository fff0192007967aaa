// A plain stand-in for backend/GarageBackend.exe, the separate program that EVO Garage talks to.
// It is not a rebuild of the backend: it reads one JSON request a line ({id, method, args}) and
// answers one line {id, result} with an empty result object, so that every page opens empty.
// The subscription answer is always unpaid (not active), and nothing switches that.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

static class GarageBackend {
    static void Main() {
        var json = new JavaScriptSerializer { MaxJsonLength = 40 * 1024 * 1024 };
        Console.InputEncoding = Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        string line;
        while ((line = Console.ReadLine()) != null) {
            var request = json.Deserialize<Dictionary<string, object>>(line);
            var result = new Dictionary<string, object>();
            if (Convert.ToString(request["method"]) == "account/subscription") {
                result["signed_in"] = false;
                result["active"] = false;
            }
            Console.WriteLine(json.Serialize(new Dictionary<string, object> { { "id", request["id"] }, { "result", result } }));
            Console.Out.Flush();
        }
    }
}
