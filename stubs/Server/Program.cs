// A stand-in for the computer-repair service's backend, which can't be had here. It answers the
// calls of src/Net.cs (register, hello, sysinfo, messages, lead) with its state in memory, and
// lets a technician reply through POST /api/tech/reply. Start: dotnet run --project stubs/Server
// [-- --latest VERSION INSTALLER] ; it listens on http://localhost:5080 unless --urls says otherwise.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Keeps devices and messages in a dictionary and a list that every handler reads and writes under
// the one gate lock. A client first calls register, which returns an id and a token, and then
// sends "Bearer id.token" on every app call, which Auth checks. Message ids rise from the start
// time. The optional --latest arguments are taken out of args before the web host sees them, and
// that file is served under /download with its SHA-256 in the hello reply.
string? latestVersion = null, latestFile = null, latestSha = null;
int li = Array.IndexOf(args, "--latest");
if (li >= 0 && li + 2 < args.Length)
{
    latestVersion = args[li + 1];
    latestFile = Path.GetFullPath(args[li + 2]);
    latestSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(latestFile))).ToLowerInvariant();
    args = args.Where((_, i) => i < li || i > li + 2).ToArray();
}

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var contacts = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "contacts.json")))!.AsObject();
var problems = new (string Key, string Ka, string Ru, string En)[]
{
    ("slow", "კომპიუტერი ნელა მუშაობს", "Компьютер тормозит", "The computer is slow"),
    ("no_boot", "არ ირთვება", "Не включается", "It doesn't turn on"),
    ("internet", "ინტერნეტი არ მუშაობს", "Не работает интернет", "No internet"),
    ("virus", "ვირუსები ან რეკლამა", "Вирусы или реклама", "Viruses or ads"),
    ("windows", "Windows-ის ინსტალაცია", "Установка Windows", "Installing Windows"),
    ("other", "სხვა", "Другое", "Other"),
};
var devices = new Dictionary<long, Device>();
var messages = new List<Message>();
// Message ids start from the start time in milliseconds, so they keep rising across restarts as a
// real backend's do, and the program's "after" cursor still finds the new ones.
long firstId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
var gate = new object();
string shots = Path.Combine(Path.GetTempPath(), "peltetor-stub-shots");

Device? Auth(HttpContext c)
{
    string h = c.Request.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ")) return null;
    string[] p = h[7..].Split('.', 2);
    lock (gate) return p.Length == 2 && long.TryParse(p[0], out long id) && devices.TryGetValue(id, out var d) && d.Token == p[1] ? d : null;
}
async Task<JsonObject> Body(HttpContext c)
{
    try { return (await JsonNode.ParseAsync(c.Request.Body))?.AsObject() ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}
IResult Unauthorized() => Results.Json(new { ok = false, error = "unauthorized" }, statusCode: 401);

app.MapPost("/api/app/register", async (HttpContext c) =>
{
    var b = await Body(c);
    var d = new Device(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
    lock (gate) { d.Id = devices.Count + 1; devices[d.Id] = d; }
    Console.WriteLine($"register: device {d.Id} ({b["machine"]}, {b["user"]}, {b["os"]}, v{b["version"]})");
    return Results.Json(new { ok = true, id = d.Id, token = d.Token });
});

app.MapPost("/api/app/hello", async (HttpContext c) =>
{
    var d = Auth(c);
    if (d == null) return Unauthorized();
    string lang = (string?)(await Body(c))["lang"] ?? "en";
    var list = problems.Select(p => new { key = p.Key, label = lang == "ka" ? p.Ka : lang == "ru" ? p.Ru : p.En });
    object? latest = latestVersion == null ? null : new { version = latestVersion, url = $"{c.Request.Scheme}://{c.Request.Host}/download/{Path.GetFileName(latestFile)}", sha256 = latestSha };
    return Results.Json(new
    {
        ok = true, phone = (string?)contacts["phone"], whatsapp = (string?)contacts["whatsapp"], telegram = (string?)contacts["telegram"],
        site = (string?)contacts["site"], name = d.Name, phoneSaved = d.Phone, problems = list, latest,
    });
});

app.MapGet("/download/{name}", (string name) =>
    latestFile != null && name == Path.GetFileName(latestFile) ? Results.File(latestFile, "application/octet-stream", name) : Results.NotFound());

app.MapPost("/api/app/sysinfo", async (HttpContext c) =>
{
    var d = Auth(c);
    if (d == null) return Unauthorized();
    var info = (await Body(c))["sysinfo"]?.AsObject();
    lock (gate) d.Sysinfo = info;
    Console.WriteLine($"sysinfo from device {d.Id}:");
    foreach (var kv in info ?? new JsonObject()) Console.WriteLine($"  {kv.Key}: {kv.Value}");
    return Results.Json(new { ok = true });
});

app.MapGet("/api/app/messages", (HttpContext c, long? after) =>
{
    var d = Auth(c);
    if (d == null) return Unauthorized();
    lock (gate)
    {
        var list = messages.Where(m => m.Device == d.Id && m.Id > (after ?? 0)).OrderBy(m => m.Id)
            .Select(m => new { id = m.Id, dir = m.Dir, body = m.Body, image = m.Image, at = m.At.ToString("yyyy-MM-ddTHH:mm:ssZ") }).ToList();
        return Results.Json(new { ok = true, messages = list });
    }
});

app.MapPost("/api/app/messages", async (HttpContext c) =>
{
    var d = Auth(c);
    if (d == null) return Unauthorized();
    var b = await Body(c);
    string body = (string?)b["body"] ?? "", image = (string?)b["image"] ?? "";
    Message m;
    lock (gate) { m = new Message(firstId + messages.Count, d.Id, "in", body, image.Length > 0, DateTime.UtcNow); messages.Add(m); }
    string shot = "";
    if (m.Image)
    {
        Directory.CreateDirectory(shots);
        shot = Path.Combine(shots, $"message-{m.Id}.jpg");
        File.WriteAllBytes(shot, Convert.FromBase64String(image));
        shot = " [screenshot: " + shot + "]";
    }
    Console.WriteLine($"message {m.Id} from device {d.Id}: {body}{shot}");
    return Results.Json(new { ok = true, id = m.Id });
});

app.MapPost("/api/app/lead", async (HttpContext c) =>
{
    var d = Auth(c);
    if (d == null) return Unauthorized();
    var b = await Body(c);
    string name = (string?)b["name"] ?? "", phone = (string?)b["phone"] ?? "";
    if (phone.Count(char.IsAsciiDigit) < 6) return Results.Json(new { ok = false, error = "phone" }, statusCode: 422);
    lock (gate)
    {
        d.Leads.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromMinutes(10));
        if (d.Leads.Count >= 3) return Results.Json(new { ok = false, error = "rate" }, statusCode: 429);
        d.Leads.Add(DateTime.UtcNow);
        d.Name = name;
        d.Phone = phone;
    }
    Console.WriteLine($"lead from device {d.Id}: {name}, {phone}, problem {b["problem"]}, sysinfo attached: {b["attach_sysinfo"]}, \"{b["message"]}\"");
    return Results.Json(new { ok = true });
});

app.MapPost("/api/tech/reply", async (HttpContext c) =>
{
    var b = await Body(c);
    long device = (long?)b["device"] ?? 0;
    Message m;
    lock (gate)
    {
        if (!devices.ContainsKey(device)) return Results.Json(new { ok = false, error = "no such device" }, statusCode: 404);
        m = new Message(firstId + messages.Count, device, "out", (string?)b["body"] ?? "", false, DateTime.UtcNow);
        messages.Add(m);
    }
    Console.WriteLine($"reply {m.Id} to device {device}: {m.Body}");
    return Results.Json(new { ok = true, id = m.Id });
});

app.Run();

record Message(long Id, long Device, string Dir, string Body, bool Image, DateTime At);

class Device(string token)
{
    public long Id;
    public string Token = token, Name = "", Phone = "";
    public JsonObject? Sysinfo;
    public readonly List<DateTime> Leads = new();
}
