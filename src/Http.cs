using System;
using System.IO;
using System.Net;
using System.Text;

namespace AchievementTracker
{
    // Pure HTTP helpers used by HostPlugin.cs.
    //
    // This file deliberately contains NO Valheim / Unity / BepInEx references.
    internal static class Http
    {
        // request line -> absolute-form targets (RFC 7230) name the host, not the origin
        public static bool Target(string head, out string path, out string query)
        {
            path = query = null;
            int nl = head.IndexOf('\r');
            string[] tok = (nl < 0 ? head : head.Substring(0, nl)).Split(' ');
            if (tok.Length < 2) return false;
            string t = tok[1];
            if (t.StartsWith("http://", StringComparison.Ordinal)
                || t.StartsWith("https://", StringComparison.Ordinal))
            {
                int slash = t.IndexOf('/', t.IndexOf("//", StringComparison.Ordinal) + 2);
                t = slash < 0 ? "/" : t.Substring(slash);
            }
            int q = t.IndexOf('?');
            path = q < 0 ? t : t.Substring(0, q);
            query = q < 0 ? "" : t.Substring(q);
            return true;
        }
        public static bool IsAllowedRequest(string head)
        {
            if (!IsAllowedHost(Header(head, "Host"))) return false;
            string fetchSite = Header(head, "Sec-Fetch-Site");
            // A Sec-Fetch-Site of "same-origin" or "none", or no such header, passes. A request
            // from another site gets through only as a top-level GET of a page, never an API path.
            if ((fetchSite == "cross-site" || fetchSite == "same-site") && !IsPageNavigation(head))
                return false;
            return true;
        }
        // A real navigation to the page. Excludes fetch's default empty-mode, so page
        // scripts still cannot read the API.
        static bool IsPageNavigation(string head)
        {
            if (!head.StartsWith("GET ", StringComparison.Ordinal)) return false;
            if (Header(head, "Sec-Fetch-Mode") != "navigate") return false;
            if (Header(head, "Sec-Fetch-Dest") != "document") return false;
            string path, query;
            if (!Target(head, out path, out query)) return false;
            return !path.StartsWith("/api/", StringComparison.Ordinal);
        }

        // web root + request path -> a path under it, or null.
        // Built on Path, not string prefixes, so a foreign drive, a UNC path,
        // an NTFS alternate data stream or a sibling directory named "web2"
        // can never escape the root.
        public static string StaticFile(string root, string urlPath)
        {
            // Decoding happens before resolution, so an encoded "%2e%2e%2f" is collapsed by
            // GetFullPath below like a literal "../" and then caught by the prefix check.
            string p = urlPath == "/" ? "index.html" : Uri.UnescapeDataString(urlPath.TrimStart('/'));
            // Rejecting any colon covers drive letters and alternate data stream names.
            if (p.Length == 0 || p.IndexOf(':') >= 0 || p.IndexOf('\0') >= 0) return null;
            try
            {
                // The trailing separator keeps a sibling such as "web2" from matching a root of
                // "web".
                string baseDir = Path.GetFullPath(root)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(baseDir, p));
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
        }

        public static string Header(string head, string name)
        {
            foreach (var line in head.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int c = line.IndexOf(':');
                // Comparing the colon position with the name length forces a whole-name match, so
                // "Host" does not match "Hostname". The first matching line wins, and the result
                // is null when none matches.
                if (c == name.Length && string.Compare(line, 0, name, 0, c, StringComparison.OrdinalIgnoreCase) == 0)
                    return line.Substring(c + 1).Trim();
            }
            return null;
        }

        // DNS-rebinding guard: only IP literals and localhost names ever reach the API.
        public static bool IsAllowedHost(string host)
        {
            if (string.IsNullOrEmpty(host)) return true;             // not an HTTP/1.1 browser request
            string name;
            if (host[0] == '[')                                       // bracketed IPv6
            {
                int end = host.IndexOf(']');
                if (end < 0) return false;
                // "[::1]:8787" gives "::1".
                name = host.Substring(1, end - 1);
            }
            else
            {
                int colon = host.LastIndexOf(':');                    // strip port
                // "localhost:8787" gives "localhost".
                name = colon < 0 ? host : host.Substring(0, colon);
            }
            // A trailing dot is dropped, so "localhost." passes like "localhost".
            name = name.TrimEnd('.');
            IPAddress ip;
            if (IPAddress.TryParse(name, out ip)) return true;        // IP literal
            return name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
        }

        public static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js":   return "text/javascript; charset=utf-8";
                case ".css":  return "text/css; charset=utf-8";
                case ".json": return "application/json";
                case ".png":  return "image/png";
                case ".svg":  return "image/svg+xml";
                default:      return "application/octet-stream";
            }
        }

        public static string JsonString(string s)
        {
            if (s == null) return "null";
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }
}
