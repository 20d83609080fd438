// Stand-in for the AI service both plug-ins call (OpenAI-compatible, base http://127.0.0.1:18080/v1). No speech
// recognition or language model here; every answer is worked out from the request by these rules:
// - POST /v1/audio/transcriptions (multipart, part "file" = WAV): {"text": the WAV's LIST/INFO "ICMT" entry}, "" when it has none.
// - POST /v1/dispatch/intent {transcript, actions[], callsign, peers_active}: the actions whose names (without '_') equal
//   1-3 adjacent words of the transcript run together ("code 4" -> code4, "stage ems" -> stage_ems), longest first;
//   {"actions","confidence":0.9|0,"reason","note":transcript|null,"none"}.
// - POST /v1/chat/completions: plain -> "Copy: <words>", the words being the officer's latest (the last "Officer: ..." line of
//   the last user message), else the request's title (a "... title: ..." line), else the last user message's first line,
//   shortened; response_format json_object -> the first JSON template found in the messages ({"body": "<...>"}), filled:
//   a placeholder takes one of the values it names ("<A or B>") or a list in the prompt gives (the quoted or one-word items
//   under a line ending in ':' that names the field, or shares a long word with the placeholder), else, asking for a name,
//   the capitalised name in the officer's words, else the plain reply; "<int ...>" -> 0; a value marked "or null" is filled
//   only when the words name its key; json_schema -> an instance of the schema sent (enum -> a value picked at random, among
//   those the prompts name in single quotes if any; a string a list in the prompt gives values for -> one of them, another
//   string the plain reply; arrays of one item; integers their minimum or 0, numbers 0, booleans false). Among allowed
//   values, one the words name is taken, else one at random.
// Every endpoint needs an "Authorization: Bearer <anything>" header (401 without); the value is not checked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

static class AiService
{
    static readonly Random Pick = new Random();
    [ThreadStatic] static string request, words, officerWords;

    internal static (int, object) Handle(HttpListenerRequest req, byte[] body)
    {
        if ((req.Headers["Authorization"] ?? "").Trim().Length <= "Bearer".Length) return (401, Program.Error("invalid_api_key", "No API key provided."));
        switch (req.Url.AbsolutePath.TrimEnd('/'))
        {
            case "/v1/audio/transcriptions": return (200, new Dictionary<string, object> { ["text"] = WavComment(MultipartFile(req.ContentType, body)) });
            case "/v1/dispatch/intent": return (200, Intent(Program.ParseObject(body)));
            case "/v1/chat/completions": return (200, Chat(Program.ParseObject(body)));
        }
        return (404, Program.Error("not_found", req.Url.AbsolutePath));
    }

    #region Transcription
    static byte[] MultipartFile(string contentType, byte[] body)
    {
        var m = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
        string text = Encoding.GetEncoding(28591).GetString(body);   // byte-for-byte
        foreach (string part in text.Split(new[] { "--" + m.Groups[1].Value }, StringSplitOptions.None))
        {
            int head = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (head < 0 || !Regex.IsMatch(part.Substring(0, head), "name=\"?file\"?[;\\s\r]", RegexOptions.IgnoreCase)) continue;
            return Encoding.GetEncoding(28591).GetBytes(part.Substring(head + 4, part.Length - head - 4 - 2));   // minus the CRLF before the boundary
        }
        throw new FormatException("no \"file\" part");
    }

    /// <summary>The ICMT text of a RIFF/WAVE file's LIST/INFO chunk, "" when there is none.</summary>
    static string WavComment(byte[] wav)
    {
        for (int p = 12, size; p + 8 <= wav.Length && (size = BitConverter.ToInt32(wav, p + 4)) >= 0 && p + 8 + size <= wav.Length; p += 8 + size + (size & 1))
        {
            if (Encoding.ASCII.GetString(wav, p, 4) != "LIST" || size < 4 || Encoding.ASCII.GetString(wav, p + 8, 4) != "INFO") continue;
            for (int q = p + 12, n; q + 8 <= p + 8 + size && (n = BitConverter.ToInt32(wav, q + 4)) >= 0 && q + 8 + n <= p + 8 + size; q += 8 + n + (n & 1))
                if (Encoding.ASCII.GetString(wav, q, 4) == "ICMT") return Encoding.UTF8.GetString(wav, q + 8, n).TrimEnd('\0').Trim();
        }
        return "";
    }
    #endregion

    #region Intent
    static object Intent(Dictionary<string, object> req)
    {
        string transcript = req.Str("transcript") ?? "";
        var names = ((req.TryGetValue("actions", out var a) ? a as object[] : null) ?? new object[0]).OfType<string>()
            .GroupBy(n => n.Replace("_", "").ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        var words = Regex.Matches(transcript.ToLowerInvariant(), "[a-z0-9]+").Cast<Match>().Select(m => m.Value).ToList();
        var found = new List<string>();
        for (int i = 0; i < words.Count; i++)
            for (int len = Math.Min(3, words.Count - i); len >= 1; len--)
                if (names.TryGetValue(string.Concat(words.Skip(i).Take(len)), out var name))
                {
                    if (!found.Contains(name)) found.Add(name);
                    i += len - 1;
                    break;
                }
        return new Dictionary<string, object>
        {
            ["actions"] = found,
            ["confidence"] = found.Count > 0 ? 0.9 : 0.0,
            ["reason"] = found.Count > 0 ? "action words in the transcript: " + string.Join(", ", found) : "no action word in the transcript",
            ["note"] = found.Count > 0 ? transcript.Trim() : null,
            ["none"] = found.Count == 0,
        };
    }
    #endregion

    #region Chat completions
    static object Chat(Dictionary<string, object> req)
    {
        var messages = ((req.TryGetValue("messages", out var m) ? m as object[] : null) ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
        string Content(Dictionary<string, object> msg) => msg.Str("content") ?? "";
        string lastUser = messages.LastOrDefault(x => x.Str("role") == "user") is Dictionary<string, object> u ? Content(u) : "";
        request = string.Join("\n", messages.Select(Content));
        officerWords = Regex.Matches(lastUser, @"^[ \t]*officer[ \t]*:[ \t]*(\S.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Cast<Match>().LastOrDefault()?.Groups[1].Value;
        var title = Regex.Match(request, @"^[ \t]*(?:\w+[ \t]+)?title:[ \t]*(\S.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        words = officerWords ?? (title.Success ? title.Groups[1].Value : lastUser.Trim().Split('\n')[0].Trim());
        string reply = "Copy: " + (words.Length > 120 ? words.Substring(0, 120) + "..." : words);

        var format = req.TryGetValue("response_format", out var f) ? f as Dictionary<string, object> : null;
        string content;
        if (format?.Str("type") == "json_schema")
        {
            var js = format.TryGetValue("json_schema", out var j) ? j as Dictionary<string, object> : null;
            var schema = (js != null && js.TryGetValue("schema", out var s) ? s as Dictionary<string, object> : null) ?? throw new FormatException("json_schema.schema missing");
            content = Plain(Program.Json.Serialize(Instance(schema, reply)));
        }
        else if (format?.Str("type") == "json_object")
        {
            object template = messages.OrderBy(x => x.Str("role") == "system" ? 0 : 1).Select(Content).Select(FindTemplate).FirstOrDefault(t => t != null);
            content = Plain(Program.Json.Serialize(template != null ? Fill(template, reply) : new Dictionary<string, object> { ["reply"] = reply }));
        }
        else content = reply;

        int prompt = messages.Sum(x => Content(x).Length) / 4, completion = content.Length / 4;
        return new Dictionary<string, object>
        {
            ["choices"] = new[] { new Dictionary<string, object> { ["message"] = new Dictionary<string, object> { ["content"] = content } } },
            ["usage"] = new Dictionary<string, object> { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion },
        };
    }

    /// <summary>An instance of a JSON schema: enum followed, all properties filled, minimal values.</summary>
    static object Instance(Dictionary<string, object> s, string text, string field = null)
    {
        if (s.TryGetValue("enum", out var e) && e is object[] en)
        {
            var named = en.Where(v => v is string sv && request.Contains("'" + sv + "'")).ToArray();
            if (named.Length > 0) en = named;
            lock (Pick) return en[Pick.Next(en.Length)];
        }
        switch (s.Str("type"))
        {
            case "object": return ((Dictionary<string, object>)s["properties"]).ToDictionary(kv => kv.Key, kv => Instance((Dictionary<string, object>)kv.Value, text, kv.Key));
            case "array": return new List<object> { Instance((Dictionary<string, object>)s["items"], text) };
            case "string":
                var listed = Listed(field, null);
                return listed.Length > 0 ? Choose(listed) : text;
            case "integer": return s.TryGetValue("minimum", out var min) ? min : 0;
            case "number": return 0;
            case "boolean": return false;
        }
        return null;
    }

    /// <summary>JSON as a model writes it: the serializer's HTML-safe escapes of ' &lt; &gt; &amp; back to the plain characters.</summary>
    static string Plain(string json) => json.Replace("\\u0027", "'").Replace("\\u003c", "<").Replace("\\u003e", ">").Replace("\\u0026", "&");

    /// <summary>The first brace block in <paramref name="text"/> that reads as a JSON-like template with at least one key.</summary>
    static object FindTemplate(string text)
    {
        for (int at = text.IndexOf('{'); at >= 0; at = text.IndexOf('{', at + 1))
        {
            int i = at;
            try { if (new TemplateReader(text).Value(ref i) is Dictionary<string, object> d && d.Count > 0) return d; } catch (IndexOutOfRangeException) { }
        }
        return null;
    }

    /// <summary>
    /// Placeholder strings ("<...>", "...", "…", blank) take an allowed value, a name the officer gives where they ask for a name,
    /// else the reply text; a value marked "or null" is filled only when the words name its key; literal strings and other values stay.
    /// </summary>
    static object Fill(object v, string text, string key = null)
    {
        switch (v)
        {
            case Dictionary<string, object> d:
                return d.ToDictionary(kv => kv.Key, kv => kv.Value is OrNull o ? Named(words, kv.Key) ? Fill(o.Value, text, kv.Key) : null : Fill(kv.Value, text, kv.Key));
            case List<object> l: return l.Select(x => Fill(x, text, key)).ToList();
            case string s when s.Contains("<") || s.Contains("...") || s.Contains("…") || s.Trim().Length == 0:
                var m = Regex.Match(s, @"^<\s*(\w+)((?:\s+or\s+\w+)+)\s*>$");
                var allowed = m.Success ? Regex.Split(m.Groups[1].Value + m.Groups[2].Value, @"\s+or\s+") : Listed(key, s);
                if (allowed.Length > 0) return Choose(allowed);
                if (officerWords == null || !Regex.IsMatch(s, @"\bname\b")) return text;
                var name = Regex.Match(officerWords, @"(?<!^\s*|[.!?]\s+)(?<![\w'-])[A-Z][\w'-]+(?:[ \t]+[A-Z][\w'-]+)+");
                return name.Success ? name.Value : null;
            default: return v;
        }
    }

    /// <summary>
    /// The values a list in the prompt allows for a field: the items (a quoted value, or one bare word, a line, indented) under the
    /// first line ending in ':' that names the field, else under one that shares a word of six or more letters with its placeholder.
    /// </summary>
    static string[] Listed(string key, string placeholder)
    {
        var lines = request.Split('\n').Select(l => l.TrimEnd()).ToArray();
        foreach (string word in new[] { key }.Concat(Regex.Matches(placeholder ?? "", "[A-Za-z]{6,}").Cast<Match>().Select(x => x.Value)).Where(w => !string.IsNullOrEmpty(w)))
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].EndsWith(":") || !Named(lines[i], word)) continue;
                var items = lines.Skip(i + 1).Select(l => Regex.Match(l, @"^\s+(?:[•*-]\s*)?(?:""([^""]+)""|'([^']+)'|(\w+)$)")).TakeWhile(x => x.Success)
                    .Select(x => x.Groups[1].Value + x.Groups[2].Value + x.Groups[3].Value).ToArray();
                if (items.Length > 0) return items;
            }
        return new string[0];
    }

    /// <summary>Whether <paramref name="text"/> names <paramref name="word"/> as a word of its own (a plural too).</summary>
    static bool Named(string text, string word) => Regex.IsMatch(text, @"(?<![\w-])" + Regex.Escape(word) + @"s?(?![\w-])", RegexOptions.IgnoreCase);

    /// <summary>One of the allowed values: one the words name, else one at random.</summary>
    static string Choose(string[] values)
    {
        var named = values.Where(v => Named(words, v)).ToArray();
        if (named.Length > 0) values = named;
        lock (Pick) return values[Pick.Next(values.Length)];
    }

    /// <summary>A template value followed by "or null" in the prompt.</summary>
    sealed class OrNull { public object Value; }

    /// <summary>Lenient reader for JSON shapes written in prompts: bare placeholders (&lt;int or null&gt;, ...) allowed.</summary>
    sealed class TemplateReader
    {
        readonly string s;
        public TemplateReader(string s) { this.s = s; }

        public object Value(ref int i)
        {
            Ws(ref i);
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                for (i++; ; )
                {
                    Ws(ref i);
                    if (s[i] == '}') { i++; return d; }
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] != '"') return null;
                    string key = Str(ref i);
                    Ws(ref i);
                    if (s[i] != ':') return null;
                    i++;
                    d[key] = Value(ref i);
                    if (Regex.IsMatch(Junk(ref i), @"\bor\s+null\b", RegexOptions.IgnoreCase)) d[key] = new OrNull { Value = d[key] };
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                for (i++; ; )
                {
                    Ws(ref i);
                    if (s[i] == ']') { i++; return l; }
                    if (s[i] == ',') { i++; continue; }
                    int before = i;
                    var v = Value(ref i);
                    if (v != null) l.Add(v);
                    if (i == before) i++;
                    Junk(ref i);
                }
            }
            if (c == '"') return Str(ref i);
            int start = i;
            while (i < s.Length && ",}]\n".IndexOf(s[i]) < 0) i++;
            string bare = s.Substring(start, i - start).Trim();
            if (double.TryParse(bare, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)) return n;
            if (bare == "true" || bare == "false") return bare == "true";
            if (Regex.IsMatch(bare, "int", RegexOptions.IgnoreCase)) return 0;
            return null;
        }

        string Str(ref int i)
        {
            var sb = new StringBuilder();
            for (i++; s[i] != '"'; i++) sb.Append(s[i] == '\\' ? s[++i] : s[i]);
            i++;
            return sb.ToString();
        }

        void Ws(ref int i) { while (char.IsWhiteSpace(s[i])) i++; }
        string Junk(ref int i)
        {
            int at = i;
            while (i < s.Length && ",}]".IndexOf(s[i]) < 0 && s[i] != '"') i++;
            return s.Substring(at, i - at);
        }
    }
    #endregion
}
