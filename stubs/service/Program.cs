// Stand-in for the cloud service the app talks to, which can't be had here: translate-service.example
// (connect, account, translate, match) and app-site.example (account page with a connect code,
// recharge page, latest.json). HTTPS on 127.0.0.1:443 with the certificate stubs/start makes; state
// in memory. It translates word by word from glossary.txt, longest phrase first. New accounts are
// unpaid (no billing here) and translate free on a seven-day trial, at most 100 times a day.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var dir = AppContext.BaseDirectory;
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(X509Certificate2.CreateFromPemFile(args[0], args[1]))));
var app = builder.Build();
var glossary = File.ReadAllLines(Path.Combine(dir, "glossary.txt")).Select(l => l.Split('\t')).Where(p => p.Length == 2).ToList();
var sync = new object();
var codes = new HashSet<string>();
var accounts = new Dictionary<string, Account>();
var jobs = new Dictionary<string, Job>();
string New(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
Account Caller(HttpRequest r)
{
    string h = r.Headers.Authorization, token = h != null && h.StartsWith("Bearer ") ? h.Substring(7) : "";
    lock (sync) return accounts.GetValueOrDefault(token);
}

app.MapGet("/", () => Results.Content("<h1>轻译</h1><p>划词翻译，中英词语对应。</p>", "text/html; charset=utf-8"));
app.MapGet("/recharge", () => Results.Content("<h1>充值</h1><p>请联系作者充值。</p>", "text/html; charset=utf-8"));
app.MapGet("/account", () =>
{
    var code = New(32);
    lock (sync) codes.Add(code);
    return Results.Content($"<h1>连接码</h1><p>复制到轻译设置中（一次有效）：</p><code id=\"code\">{code}</code>", "text/html; charset=utf-8");
});
app.MapGet("/downloads/latest.json", () => Results.File(Path.Combine(dir, "latest.json"), "application/json"));
app.MapPost("/api/app/connect", async (HttpRequest r) =>
{
    var code = (await JsonDocument.ParseAsync(r.Body)).RootElement.GetProperty("code").GetString();
    lock (sync)
    {
        if (!codes.Remove(code)) return Error(400, "连接码无效或已使用，请在官网重新生成。");
        var account = new Account { Id = "U" + (10001 + accounts.Count), Token = New(32), Connected = DateTime.Now };
        accounts[account.Token] = account;
        return Results.Json(new { token = account.Token, account = account.Id });
    }
});
app.MapGet("/api/app/me", (HttpRequest r) =>
{
    var a = Caller(r);
    if (a == null) return Error(401, "账号凭据已失效，请在设置中重新连接。");
    lock (sync) return Results.Json(new { id = a.Id, available = a.Available, trialActive = a.Trial, translationUsed = a.UsedToday });
});
app.MapPost("/api/app/translate", async (HttpRequest r) =>
{
    var a = Caller(r);
    if (a == null) return Error(401, "账号凭据已失效，请在设置中重新连接。");
    var body = (await JsonDocument.ParseAsync(r.Body)).RootElement;
    string Text(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    string source = Text("source") ?? "", kind = Text("kind"), lang = Text("lang");
    if (Text("id") == null) return Error(400, "请求缺少编号。");
    lock (sync)
    {
        if (kind == "translate")
        {
            if (source.Trim().Length == 0) return Error(400, "原文为空。");
            bool free = a.Trial && a.UsedToday < 100;
            if (!free && a.Available < source.Length) return Error(402, "额度不足，请充值后重试。");
            var job = Translate(source, lang == "zh", glossary);
            job.Id = New(16); job.Owner = a; jobs[job.Id] = job;
            a.TranslationUsed = a.UsedToday + 1; a.Day = DateTime.Today;
            if (!free) a.Available -= source.Length;
            return Results.Json(new { translation = job.Translation, job = job.Id, note = "", alignments = job.Pairs.Select(p => new { source = source.Substring(p.S, p.SL), target = job.Translation.Substring(p.T, p.TL) }) });
        }
        if (kind != "match") return Error(400, "未知的请求类型。");
        if (!jobs.TryGetValue(Text("parent") ?? "", out var parent) || parent.Owner != a || parent.Source != source || parent.Translation != Text("translation"))
            return Error(404, "找不到这句译文的连接信息，请重新翻译。");
        int start = body.GetProperty("start").GetInt32(), end = start + body.GetProperty("length").GetInt32();
        bool inSource = Text("direction") == (lang == "zh" ? "zh" : "en");
        var hit = parent.Pairs.FirstOrDefault(p => inSource ? start < p.S + p.SL && p.S < end : start < p.T + p.TL && p.T < end);
        return hit == null ? Results.Json(new { none = true })
            : Results.Json(new { none = false, sourceStart = hit.S, sourceLength = hit.SL, targetStart = hit.T, targetLength = hit.TL });
    }
});
app.Run();

// Longest glossary phrase first, case-insensitive, whole words for English; what no phrase covers
// stays. Pieces are joined with a space only between two Latin letters or digits.
static Job Translate(string source, bool chinese, List<string[]> glossary)
{
    var entries = glossary.Select(p => chinese ? (from: p[1], to: p[0]) : (from: p[0], to: p[1])).OrderByDescending(e => e.from.Length).ToList();
    var job = new Job { Source = source };
    var output = new System.Text.StringBuilder();
    bool Word(int i) => i >= 0 && i < source.Length && char.IsLetterOrDigit(source[i]) && source[i] < 128;
    void Append(string piece)
    {
        if (output.Length > 0 && char.IsAsciiLetterOrDigit(output[^1]) && char.IsAsciiLetterOrDigit(piece[0])) output.Append(' ');
        output.Append(piece);
    }
    for (int i = 0; i < source.Length;)
    {
        var hit = entries.FirstOrDefault(e => i + e.from.Length <= source.Length
            && string.Compare(source, i, e.from, 0, e.from.Length, StringComparison.OrdinalIgnoreCase) == 0 && (chinese || !Word(i - 1) && !Word(i + e.from.Length)));
        if (hit.from != null)
        {
            Append(hit.to);
            job.Pairs.Add(new Pair { S = i, SL = hit.from.Length, T = output.Length - hit.to.Length, TL = hit.to.Length });
            i += hit.from.Length;
            continue;
        }
        int n = 1;
        while (Word(i) && Word(i + n)) n++;
        if (!char.IsWhiteSpace(source[i])) Append(source.Substring(i, n));
        i += n;
    }
    job.Translation = output.ToString();
    return job;
}

class Account
{
    public string Id, Token; public int Available, TranslationUsed; public DateTime Connected, Day;
    public bool Trial => DateTime.Now < Connected.AddDays(7);
    public int UsedToday => Day == DateTime.Today ? TranslationUsed : 0;
}
class Pair { public int S, SL, T, TL; }
class Job { public string Id, Source, Translation; public Account Owner; public List<Pair> Pairs = new(); }
