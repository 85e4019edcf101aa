using System.Collections.Generic;
using System.Text;

namespace BpfStudio.Plugins.Compiler
{
    /// <summary>Writes parsed clientdata back as JSON in one fixed form.</summary>
    public static class ClientData
    {
        /// <summary>
        /// Compact JSON of a value from <see cref="Json.Parse"/>: no whitespace, members in their
        /// order and numbers as written. Two texts that differ only in layout or escaping give the
        /// same result.
        /// </summary>
        public static string Dump(object value)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            if (value is string) { Quote(sb, (string)value); return; }

            JsonObject obj = value as JsonObject;
            if (obj != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> member in obj)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    Quote(sb, member.Key);
                    sb.Append(':');
                    Write(sb, member.Value);
                }
                sb.Append('}');
                return;
            }

            List<object> list = value as List<object>;
            if (list != null)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) { sb.Append(','); }
                    Write(sb, list[i]);
                }
                sb.Append(']');
                return;
            }

            // The only value left is a JsonNumber, written as it was read.
            sb.Append(((JsonNumber)value).ToString());
        }

        /// <summary>
        /// Only '"', '\' and control characters are escaped; every other character stays as it is.
        /// </summary>
        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') { sb.Append("\\u").Append(((int)c).ToString("x4")); }
                        else { sb.Append(c); }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
