// Working replacement of the gym's backend and update server (which can't be had here), written
// from what the two kiosk programs send and read. Bound to 127.0.0.1.
//
//   dotnet run --project stubs/Backend -- PORT MONITOR_TOKEN [DATA_FOLDER]
//
// POST /api/memberships/check-ins/fingerprint-scan matches the scan's template (MonitorApp sends
// it as "matchResult", LorsaRel as "template") against the members of DATA_FOLDER/members.json:
// a member is recognised when the template equals the one the reader stand-in computes from the
// member's sample print. Any other GET serves the file of that name from DATA_FOLDER (member
// photos, the updater's version.xml and zips). Check-ins are kept in memory while it runs.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DPUruNet;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string token = args.Length > 1 ? args[1] : "TOKEN";
string dataFolder = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "data"));
const string ScanPath = "/api/memberships/check-ins/fingerprint-scan";

var checkIns = new List<(string Member, DateTime When)>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Backend on http://127.0.0.1:{port}/ serving {dataFolder}");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        Handle(context);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Error: {ex.Message}");
        Send(context, 500, new JsonObject { ["success"] = false, ["message"] = ex.Message });
    }
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    string path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
    Console.WriteLine($"{request.HttpMethod} {path}");

    if (request.HttpMethod == "POST" && path == ScanPath)
    {
        if (request.Headers["X-Auth-Token"] != token)
        {
            Send(context, 401, new JsonObject { ["success"] = false, ["message"] = "Token de monitor inválido" });
            return;
        }
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd())!;
        string? template = (string?)body["matchResult"] ?? (string?)body["template"];
        Send(context, 200, CheckIn(template, $"http://{request.Url.Authority}/"));
        return;
    }

    string file = Path.GetFullPath(Path.Combine(dataFolder, path.TrimStart('/')));
    if (request.HttpMethod == "GET" && file.StartsWith(dataFolder) && File.Exists(file))
    {
        byte[] bytes = File.ReadAllBytes(file);
        context.Response.ContentType = Path.GetExtension(file) switch
        {
            ".png" => "image/png",
            ".xml" => "application/xml",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
        return;
    }

    Send(context, 404, new JsonObject { ["success"] = false, ["message"] = "No encontrado" });
}

JsonObject CheckIn(string? template, string baseUrl)
{
    var members = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "members.json")))!.AsArray();
    var member = members.FirstOrDefault(m => template != null && template == TemplateOf((string)m!["print"]!));
    if (member == null)
    {
        return new JsonObject
        {
            ["success"] = false,
            ["message"] = "Fingerprint not recognized",
            ["errorType"] = "fingerprint-not-recognized",
            ["data"] = new JsonObject { ["accessGranted"] = false }
        };
    }

    string name = (string)member["name"]!;
    var matchResult = new JsonObject
    {
        ["memberName"] = name,
        ["similarity"] = 1.0,
        ["memberImageUrl"] = baseUrl + (string)member["photo"]!
    };
    DateTime start = DateTime.Parse((string)member["startDate"]!, CultureInfo.InvariantCulture);
    DateTime expiry = DateTime.Parse((string)member["expiryDate"]!, CultureInfo.InvariantCulture);
    if (expiry.Date < DateTime.Today || start.Date > DateTime.Today)
    {
        return new JsonObject
        {
            ["success"] = false,
            ["message"] = "Membership expired or inactive",
            ["errorType"] = "expired-inactive-membership",
            ["data"] = new JsonObject { ["accessGranted"] = false, ["matchResult"] = matchResult }
        };
    }

    var now = DateTime.Now;
    lock (checkIns) checkIns.Add((name, now));
    var days = new JsonArray();
    int daysInMonth = DateTime.DaysInMonth(now.Year, now.Month);
    lock (checkIns)
    {
        for (int day = 1; day <= daysInMonth; day++)
            days.Add(checkIns.Any(c => c.Member == name && c.When.Year == now.Year && c.When.Month == now.Month && c.When.Day == day));
    }

    return new JsonObject
    {
        ["success"] = true,
        ["message"] = "Check-in registrado",
        ["errorType"] = null,
        ["data"] = new JsonObject
        {
            ["accessGranted"] = true,
            ["matchResult"] = matchResult,
            ["checkIn"] = new JsonObject
            {
                ["membershipInstance"] = new JsonObject
                {
                    ["type"] = (string?)member["membershipType"],
                    ["startDate"] = start.ToString("yyyy-MM-dd"),
                    ["expiryDate"] = expiry.ToString("yyyy-MM-dd")
                },
                ["allowanceBucket"] = new JsonObject { ["limitType"] = (string?)member["limitType"] }
            },
            ["workoutCalendar"] = new JsonObject
            {
                ["year"] = now.Year,
                ["month"] = now.Month,
                ["daysInMonth"] = daysInMonth,
                ["workoutDays"] = days,
                ["totalWorkoutDays"] = days.Count(d => (bool)d!)
            }
        }
    };
}

// The template the reader stand-in computes from the member's sample print.
string? TemplateOf(string printFile)
{
    var fid = Fid.FromPgm(File.ReadAllBytes(Path.Combine(dataFolder, printFile)));
    var result = FeatureExtraction.CreateFmdFromFid(fid, Constants.Formats.Fmd.ANSI);
    return result.ResultCode == Constants.ResultCode.DP_SUCCESS ? Convert.ToBase64String(result.Data.Bytes) : null;
}

static void Send(HttpListenerContext context, int status, JsonObject body)
{
    byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
