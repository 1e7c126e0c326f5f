// =============================================================================
// Recap — sidecar wire format helpers used by RecapSidecar.cs
// =============================================================================
// Builds the fill / position JSON bodies, reads the flat JSON of sidecar.json, the config
// file and the sidecar's replies, and normalizes futures symbols. No JSON package: NinjaTrader
// compiles this file as it is, for .NET Framework 4.8.

using System;
using System.Globalization;
using System.Text;

namespace Recap
{
    /// <summary>
    /// How the sidecar answered one post; taken from the reply body alone.
    /// </summary>
    public enum SendOutcome
    {
        Accepted,
        InvalidFill,
        Unauthorized,
        TransientError
    }

    public static class SidecarCore
    {
        // F G H J K M N Q U V X Z for January .. December.
        private const string MonthCodes = "FGHJKMNQUVXZ";

        // --------------------------------------------------------------- symbols / ids / time

        // "ES 03-25" => "ESH5"; anything not ROOT MM-YY with a month 01-12 is returned as given.
        public static string NormalizeFuturesSymbol(string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return symbol;
            int space = symbol.LastIndexOf(' ');
            string expiry = symbol.Substring(space + 1);
            if (space < 1 || expiry.Length != 5 || expiry[2] != '-') return symbol;
            int month, year;
            if (!int.TryParse(expiry.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out month) ||
                !int.TryParse(expiry.Substring(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out year) ||
                month < 1 || month > 12)
                return symbol;
            return symbol.Substring(0, space) + MonthCodes[month - 1] + (year % 10).ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatRfc3339Utc(DateTime utc)
        {
            return utc.ToString(@"yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        // Parts are escaped before joining so that no two different sets of parts give one id.
        public static string MakeFillId(string executionId, string account, string orderId, long timeTicks)
        {
            return EscapeIdPart(executionId) + "|" + EscapeIdPart(account) + "|" + EscapeIdPart(orderId) + "|" +
                   timeTicks.ToString(CultureInfo.InvariantCulture);
        }

        private static string EscapeIdPart(string part)
        {
            return (part ?? "").Replace("\\", "\\\\").Replace("|", "\\|");
        }

        // --------------------------------------------------------------- JSON out

        public static string BuildFillJson(FillRecord rec)
        {
            return "{\"fill_id\":" + JsonString(rec.FillId) +
                   ",\"account\":" + JsonString(rec.Account) +
                   ",\"instrument\":" + JsonString(rec.Instrument) +
                   ",\"side\":" + JsonString(rec.Side) +
                   ",\"size\":" + rec.Size.ToString(CultureInfo.InvariantCulture) +
                   ",\"price\":" + FormatJsonNumber(rec.Price) +
                   ",\"timestamp\":" + JsonString(rec.Timestamp) + "}";
        }

        public static string BuildPositionJson(string account, string instrument, long net, double avgPrice, string timestamp)
        {
            return "{\"account\":" + JsonString(account) +
                   ",\"instrument\":" + JsonString(instrument) +
                   ",\"net\":" + net.ToString(CultureInfo.InvariantCulture) +
                   ",\"avg_price\":" + FormatJsonNumber(avgPrice) +
                   ",\"timestamp\":" + JsonString(timestamp) + "}";
        }

        public static string FormatJsonNumber(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string JsonString(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // --------------------------------------------------------------- JSON in

        // {"ok":true} is accepted; the two known errors are final for their post; anything else retries.
        public static SendOutcome ClassifyResponse(string body)
        {
            if (ExtractJsonBoolField(body, "ok", false)) return SendOutcome.Accepted;
            string error = ExtractJsonStringField(body, "error");
            if (error == "unauthorized") return SendOutcome.Unauthorized;
            if (error == "invalid_fill") return SendOutcome.InvalidFill;
            return SendOutcome.TransientError;
        }

        // The member's unescaped string value, or "" when it is absent or not a string.
        public static string ExtractJsonStringField(string json, string key)
        {
            string value;
            bool isString;
            return FindMember(json, key, out value, out isString) && isString ? value : "";
        }

        public static bool ExtractJsonBoolField(string json, string key, bool fallback)
        {
            string value;
            bool isString;
            if (!FindMember(json, key, out value, out isString) || isString) return fallback;
            if (value == "true") return true;
            if (value == "false") return false;
            return fallback;
        }

        // Walks the members of a flat JSON object in order, so a key's name inside another
        // member's value never matches. A string value comes back unescaped, any other as its text.
        private static bool FindMember(string json, string key, out string value, out bool isString)
        {
            value = "";
            isString = false;
            if (string.IsNullOrEmpty(json)) return false;
            int i = SkipSpace(json, 0);
            if (i >= json.Length || json[i] != '{') return false;
            i++;
            while (true)
            {
                string name, text;
                i = SkipSpace(json, i);
                if (!ReadString(json, ref i, out name)) return false;
                i = SkipSpace(json, i);
                if (i >= json.Length || json[i] != ':') return false;
                i = SkipSpace(json, i + 1);
                bool str = i < json.Length && json[i] == '"';
                if (str)
                {
                    if (!ReadString(json, ref i, out text)) return false;
                }
                else
                {
                    int start = i;
                    while (i < json.Length && json[i] != ',' && json[i] != '}') i++;
                    text = json.Substring(start, i - start).Trim();
                }
                if (name == key)
                {
                    value = text;
                    isString = str;
                    return true;
                }
                i = SkipSpace(json, i);
                if (i >= json.Length || json[i] != ',') return false;
                i++;
            }
        }

        private static int SkipSpace(string json, int i)
        {
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            return i;
        }

        // Reads the string literal that starts at json[i]; i ends just past its closing quote.
        private static bool ReadString(string json, ref int i, out string text)
        {
            text = null;
            if (i >= json.Length || json[i] != '"') return false;
            var sb = new StringBuilder();
            for (i++; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"')
                {
                    i++;
                    text = sb.ToString();
                    return true;
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (++i >= json.Length) return false;
                switch (json[i])
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 >= json.Length ||
                            !int.TryParse(json.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            return false;
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: sb.Append(json[i]); break;
                }
            }
            return false;
        }
    }
}
