// Stand-in for the real-time transport (RTPI) server, which cannot be had here.
// Reads the relaxed object literal the client builds by hand, e.g.
// {basin:'FLP',type:GETITINERARIES,data:{parameters:[1001,1002]}, test: True }.
// Objects become Dictionary<string, object>, arrays List<object>, everything else string.
using System.Collections.Generic;

namespace RtpiServer
{
    public static class RelaxedParser
    {
        public static object Parse(string s)
        {
            int i = 0;
            return ReadValue(s ?? "", ref i);
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object ReadValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) return "";
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '\'' || c == '"') return ReadQuoted(s, ref i);
            return ReadBare(s, ref i, ",}]");
        }

        private static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var result = new Dictionary<string, object>();
            i++; // '{'
            while (true)
            {
                SkipSpace(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == '}') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                int before = i;
                string key = (s[i] == '\'' || s[i] == '"') ? ReadQuoted(s, ref i) : ReadBare(s, ref i, ":,}]");
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ':')
                {
                    i++;
                    result[key] = ReadValue(s, ref i);
                }
                else if (key != "")
                {
                    result[key] = "";
                }
                if (i == before) i++; // stray character: skip it
            }
            return result;
        }

        private static List<object> ReadArray(string s, ref int i)
        {
            var result = new List<object>();
            i++; // '['
            while (true)
            {
                SkipSpace(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == ']') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                int before = i;
                result.Add(ReadValue(s, ref i));
                if (i == before) i++;
            }
            return result;
        }

        private static string ReadQuoted(string s, ref int i)
        {
            char quote = s[i++];
            int start = i;
            while (i < s.Length && s[i] != quote) i++;
            string text = s.Substring(start, i - start);
            if (i < s.Length) i++; // closing quote
            return text;
        }

        private static string ReadBare(string s, ref int i, string stops)
        {
            int start = i;
            while (i < s.Length && stops.IndexOf(s[i]) < 0) i++;
            return s.Substring(start, i - start).Trim();
        }
    }
}
