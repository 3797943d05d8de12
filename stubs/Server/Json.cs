// Stand-in for the app's REST backend (not available here): the BaseResponse envelope and request reading.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public static class Json
{
    /// <summary>Dates stay text as the app sent them (local calendar, no UTC conversion).</summary>
    public static readonly JsonSerializerSettings Settings = new() { DateParseHandling = DateParseHandling.None };

    static readonly Regex IsoDate = new(@"^(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2})(\.\d+)?(Z|[+-]\d{2}:\d{2})?$");

    /// <summary>The envelope the app reads: HTTP 200 with {Success, Message, Data}.</summary>
    public static IResult Ok(object? data = null, string message = "") => Send(true, message, data);
    public static IResult Fail(string message, object? data = null) => Send(false, message, data);
    /// <summary>An empty list is "no records": Success=false and Data=null, as most callers expect.</summary>
    public static IResult List(IEnumerable<JToken> items)
    {
        var list = items.ToList();
        return list.Count == 0 ? Fail("No se encontraron registros") : Ok(new JArray(list));
    }

    public static IResult Send(bool success, string message, object? data, JObject? extra = null)
    {
        var o = new JObject { ["Success"] = success, ["Message"] = message, ["Data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data) };
        if (extra != null) foreach (var p in extra.Properties()) o[p.Name] = p.Value;
        return Results.Content(o.ToString(Formatting.None), "application/json");
    }

    /// <summary>The JSON body; ISO dates with an offset lose it and keep their clock time.</summary>
    public static async Task<JObject> Body(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body);
        string text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JObject();
        var token = JsonConvert.DeserializeObject<JToken>(text, Settings);
        var body = token as JObject ?? new JObject { ["Items"] = token };
        foreach (var v in body.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
        {
            var m = IsoDate.Match((string)v.Value!);
            if (m.Success) v.Value = m.Groups[1].Value;
        }
        return body;
    }

    /// <summary>A query value by case-insensitive name ("" when absent).</summary>
    public static string Q(this HttpRequest req, string name)
    {
        foreach (var kv in req.Query) if (kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) return kv.Value.ToString();
        return "";
    }
    public static int QI(this HttpRequest req, string name) => int.TryParse(req.Q(name), out int i) ? i : 0;

    public static JToken? Get(this JObject o, string name) => o.GetValue(name, StringComparison.OrdinalIgnoreCase);
    public static string S(this JObject o, string name) => o.Get(name) is JValue { Value: not null } v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture)! : "";
    public static int I(this JObject o, string name) => int.TryParse(o.S(name), NumberStyles.Any, CultureInfo.InvariantCulture, out int i) ? i : (int)o.D(name);
    public static decimal D(this JObject o, string name) => decimal.TryParse(o.S(name), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
    public static bool B(this JObject o, string name) => o.S(name) is "True" or "true" or "1" or "Y" or "S";

    /// <summary>A date field or text: "yyyy-MM-dd…", "yyyyMMdd" or null.</summary>
    public static DateTime? Dt(this JObject o, string name) => ParseDate(o.S(name));
    public static DateTime? ParseDate(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (s.Length == 8 && DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d8)) return d8;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return null;
    }
    /// <summary>The form the app parses back: yyyy-MM-ddTHH:mm:ss, no zone.</summary>
    public static string Fmt(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
}
