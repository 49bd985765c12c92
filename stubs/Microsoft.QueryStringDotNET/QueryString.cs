// Replacement for the Microsoft.QueryStringDotNET package (not served): parses '&'-separated,
// URL-encoded name=value pairs; the indexer gives null for a missing name.
using System;
using System.Collections.Generic;

namespace Microsoft.QueryStringDotNET
{
    public class QueryString
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string this[string name] => values.TryGetValue(name, out var value) ? value : null;

        public static QueryString Parse(string queryString)
        {
            var result = new QueryString();
            foreach (var pair in (queryString ?? string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                var value = equals < 0 ? null : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                result.values[name] = value;
            }
            return result;
        }
    }
}
