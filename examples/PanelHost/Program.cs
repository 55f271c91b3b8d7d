// The start: a console host that does the panel's part for the QuickBooks Online plug-in and no more.
// It creates the plug-in through its public constructor, with the stand-in store, a transport to the
// Intuit stand-in and a console logger, then reads one command a line from standard input and prints
// each reply. Logs go to standard error.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Hostpanel.Hosts;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Settings;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

// The company id the IntuitServer answers for; Consent puts it in the return address as realmId,
// and an API path naming another company is refused.
const string RealmId = "9341453050418927";
const string Usage = "usage: admin|public GET|POST /path[?query] [-H name=value]... [body|@file] | consent|decline [address] | event <invoice id>|@file | status | books";
// The plug-in's templates that carry a value; any other path is its own route.
string[] templates = ["/clients/{clientId}/invoices", "/clients/{clientId}/sync", "/clients/{clientId}/retry"];
JsonSerializerOptions json = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() }, WriteIndented = true };

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddEnvironmentVariables()
    .Build();
// Environment variables are added after the JSON file, so they win over it. A key found in neither
// gives an empty string, which IntuitServer's constructor or new Uri rejects before the loop
// starts, so the host stops there.
string Setting(string key) => configuration[SettingKeys.PathOf(key)] ?? string.Empty;

var intuit = new IntuitServer(Setting(SettingKeys.ClientId), Setting(SettingKeys.ClientSecret), new Uri(Setting(SettingKeys.RedirectUri)), RealmId);
var panel = new PanelBillingDocuments();
// Seeds the panel with every document in invoices.json beside the executable, each stamped with
// the current time.
foreach (var invoice in JsonSerializer.Deserialize<BillingDocument[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "invoices.json")), json)!)
{
    panel.Put(invoice, DateTimeOffset.UtcNow);
}

using var loggers = LoggerFactory.Create(builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
using var plugin = new QuickBooksOnlinePlugin(configuration, new MemoryPluginStore(), new PanelTransport(intuit), loggers.CreateLogger<QuickBooksOnlinePlugin>());

// The consent URL from the last successful /connection/start reply, used when consent or decline
// is given no address.
string? lastConsent = null;
while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    // Blank lines and lines starting with # are skipped without being echoed, so a script fed on
    // standard input can carry notes.
    if (line.Length == 0 || line.StartsWith('#'))
    {
        continue;
    }

    Console.WriteLine("> " + line);
    var (command, rest) = Next(line);
    try
    {
        switch (command)
        {
            // Example: admin POST /clients/7/sync -H X-Tag=a -H X-Tag=b {} gives method POST, path
            // /clients/7/sync, header X-Tag with the values a and b, and body {}.
            case "admin" or "public":
                var (method, afterMethod) = Next(rest);
                var (path, afterPath) = Next(afterMethod);
                var headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
                // Matches only while the next word is exactly -H; the first other word ends the
                // flags, and everything from it on is the body.
                while (Next(afterPath) is ("-H", var afterFlag))
                {
                    (var header, afterPath) = Next(afterFlag);
                    // Splits at the first '='. A header with no '=' gives a range end of -1, which
                    // throws ArgumentOutOfRangeException; that is an ArgumentException, so it is
                    // reported with the usage.
                    var (name, value) = (header[..header.IndexOf('=')], header[(header.IndexOf('=') + 1)..]);
                    headers[name] = [.. headers.GetValueOrDefault(name, []), value];
                }

                var reply = await plugin.HandleAsync(Call(command, method, path, headers, afterPath), CancellationToken.None);
                Print(reply);
                // Only a 200 reply from /connection/start is read, and its body must be JSON with
                // a string url property.
                if (path == "/connection/start" && reply.Status == 200)
                {
                    lastConsent = JsonDocument.Parse(reply.Body).RootElement.GetProperty("url").GetString();
                }

                break;
            case "consent" or "decline":
                // Consent throws ArgumentException when the address does not match the app. On
                // approval, the address it returns carries code and realmId; otherwise it carries
                // error=access_denied. It carries the state either way, and its query is then
                // replayed as the public callback.
                var back = intuit.Consent(new Uri(rest.Length > 0 ? rest : lastConsent ?? throw new InvalidOperationException("No consent address yet.")), command == "consent");
                Console.WriteLine("returned to " + back);
                Print(await plugin.HandleAsync(Call("public", "GET", "/oauth/callback" + back.Query, new Dictionary<string, IReadOnlyList<string>>(), string.Empty), CancellationToken.None));
                break;
            case "event":
                var document = rest.StartsWith('@')
                    ? JsonSerializer.Deserialize<BillingDocument>(File.ReadAllText(rest[1..]), json)!
                    : panel.Find(int.Parse(rest)) ?? throw new InvalidOperationException("No such invoice in the panel.");
                // The panel is given this version first, stamped with the current time, so it
                // holds what the event carries.
                panel.Put(document, DateTimeOffset.UtcNow);
                try
                {
                    await plugin.OnBillingDocumentEventAsync(new BillingDocumentEvent(document), CancellationToken.None);
                    Console.WriteLine("handled");
                }
                catch (SyncDeferredException deferred)
                {
                    Console.WriteLine("deferred: " + deferred.Message);
                }

                break;
            case "status":
                var status = await plugin.GetStatusAsync(CancellationToken.None);
                Console.WriteLine($"{status.Health} {status.Message}".TrimEnd());
                break;
            case "books":
                Console.WriteLine(intuit.Books().ToJsonString(json));
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidOperationException or IOException or JsonException)
    {
        Console.WriteLine("error: " + exception.Message);
        Console.WriteLine(Usage);
    }
}

// A path matched against the templates goes out as its template, with the values in RouteValues and,
// as the client page the administrator is on, in Context.
PluginCall Call(string area, string method, string target, IReadOnlyDictionary<string, IReadOnlyList<string>> headers, string body)
{
    var uri = new Uri(new Uri("https://panel.example.test"), target);
    var segments = uri.AbsolutePath.Split('/');
    var route = uri.AbsolutePath;
    var values = new Dictionary<string, string>();
    // Only templates with as many segments as the path are tried. Example: /clients/7/sync splits
    // into an empty first segment, clients, 7 and sync. Against /clients/{clientId}/sync every
    // literal matches, so the route becomes the template and clientId=7 goes into RouteValues and
    // Context. With no match, the route is the literal path and no values are given.
    foreach (var template in templates.Select(template => template.Split('/')).Where(template => template.Length == segments.Length))
    {
        var pairs = template.Zip(segments).ToList();
        if (pairs.All(pair => pair.First.StartsWith('{') || pair.First == pair.Second))
        {
            route = string.Join('/', template);
            values = pairs.Where(pair => pair.First.StartsWith('{')).ToDictionary(pair => pair.First.Trim('{', '}'), pair => pair.Second);
        }
    }

    var query = HttpUtility.ParseQueryString(uri.Query);
    // An unknown area or method makes Enum.Parse throw ArgumentException. Query drops the null key
    // that ParseQueryString gives for a part with no '='. A body starting with @ is read as bytes
    // from that file.
    return new PluginCall
    {
        Area = Enum.Parse<PluginArea>(area, ignoreCase: true),
        Method = Enum.Parse<PluginRouteMethod>(method, ignoreCase: true),
        Route = route,
        RouteValues = values,
        Context = values,
        Query = query.AllKeys.OfType<string>().ToDictionary(name => name, name => (IReadOnlyList<string>)query.GetValues(name)!),
        Headers = headers,
        Body = body.StartsWith('@') ? File.ReadAllBytes(body[1..]) : Encoding.UTF8.GetBytes(body),
        Host = panel,
    };
}

void Print(PluginReply reply)
{
    Console.WriteLine($"{reply.Status} {reply.ContentType}".TrimEnd());
    if (!reply.Body.IsEmpty)
    {
        Console.WriteLine(Encoding.UTF8.GetString(reply.Body.Span));
    }
}

// The first word of the text and what follows it.
static (string Word, string Remainder) Next(string text)
{
    var trimmed = text.TrimStart();
    // Example: '  admin  GET /x' gives ('admin', 'GET /x'). Text with no space gives the whole
    // trimmed text and an empty remainder, so an empty line would give two empty strings.
    var end = trimmed.IndexOf(' ');
    return end < 0 ? (trimmed, string.Empty) : (trimmed[..end], trimmed[(end + 1)..].TrimStart());
}
