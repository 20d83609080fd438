// Stand-in for the activation (licence) server NexusDispatch's NexusAuth redeems codes at. It refuses every code and every
// token: POST /v1/activate -> 403, POST /v1/validate -> 401, each with {"error":{code,message},"message"}.
using System.Collections.Generic;
using System.Net;

static class ActivationServer
{
    internal static (int, object) Handle(HttpListenerRequest req, byte[] body)
    {
        if (req.HttpMethod != "POST") return (405, Program.Error("method_not_allowed", "POST only"));
        var d = Program.ParseObject(body);
        switch (req.Url.AbsolutePath)
        {
            case "/v1/activate":
                if (string.IsNullOrWhiteSpace(d.Str("code")) || string.IsNullOrWhiteSpace(d.Str("install_key")) || string.IsNullOrWhiteSpace(d.Str("hwid")))
                    return (400, Program.Error("bad_request", "code, install_key and hwid are required"));
                return (403, Program.Error("invalid_code", "Activation code not recognised."));
            case "/v1/validate":
                var r = Program.Error("invalid_token", "Token not recognised.");
                r["valid"] = false;
                return (401, r);
        }
        return (404, Program.Error("not_found", req.Url.AbsolutePath));
    }
}
