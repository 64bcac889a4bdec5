/*
 * Tests the request checks and file mapping in Http through its static helpers, with no socket
 * open: request-target parsing, the Host and Sec-Fetch rules, and turning a URL path into a file
 * under a web root. Each test passes raw header text or a path and asserts what comes back.
 */
using System.IO;
using Xunit;

namespace AchievementTracker.Tests
{
    public class HttpTests
    {
        [Fact]
        public void TargetTakesThePathOfAnAbsoluteFormTarget()
        {
            // An absolute-form target keeps only its path and query; the scheme and authority are
            // dropped from both outputs.
            Assert.True(Http.Target("GET http://evil.example/api/state?x=1 HTTP/1.1\r\n", out string path, out string query));
            Assert.Equal(("/api/state", "?x=1"), (path, query));
            // With nothing after the authority, the path becomes "/" and the query is empty.
            Assert.True(Http.Target("GET https://localhost:8787 HTTP/1.1\r\n", out path, out query));
            Assert.Equal(("/", ""), (path, query));
        }

        [Fact]
        public void CrossSiteRequestsReachOnlyThePageByNavigation()
        {
            const string api = "GET /api/state HTTP/1.1\r\nHost: localhost:8787\r\nSec-Fetch-Site: cross-site\r\nSec-Fetch-Mode: cors\r\nSec-Fetch-Dest: empty\r\n";
            const string page = "GET / HTTP/1.1\r\nHost: [::1]:8787\r\nSec-Fetch-Site: same-site\r\nSec-Fetch-Mode: navigate\r\nSec-Fetch-Dest: document\r\n";
            // A cross-site fetch of an API path is refused, but the same request marked
            // same-origin passes. A same-site navigation to a document passes for the page, and
            // not once its target is changed to an API path.
            Assert.False(Http.IsAllowedRequest(api));
            Assert.True(Http.IsAllowedRequest(api.Replace("cross-site", "same-origin")));
            Assert.True(Http.IsAllowedRequest(page));
            Assert.False(Http.IsAllowedRequest(page.Replace("GET / ", "GET /api/catalog ")));
        }

        [Fact]
        public void OnlyLocalHostNamesAndAddressesAreAllowed()
        {
            // Accepted: localhost with a trailing dot, a subdomain of localhost, and loopback
            // addresses with a port. Refused: a name that only starts or ends with localhost, and
            // an unclosed IPv6 bracket.
            foreach (string host in new[] { "localhost.:8787", "app.localhost", "127.0.0.1:8787", "[::1]:8787" })
                Assert.True(Http.IsAllowedHost(host), host);
            foreach (string host in new[] { "localhost.evil.example", "mylocalhost", "[::1" })
                Assert.False(Http.IsAllowedHost(host), host);
        }

        [Fact]
        public void StaticFileStaysInsideTheWebRoot()
        {
            // The root need not exist, because StaticFile only maps paths. It gives null for dot
            // segments in either encoding or case, a sibling folder whose name starts with the
            // root's, a drive path, and a stream suffix.
            string root = Path.Combine(Path.GetTempPath(), "web");
            Assert.Equal(Path.Combine(root, "index.html"), Http.StaticFile(root, "/"));
            Assert.Equal(Path.Combine(root, "a", "b.js"), Http.StaticFile(root, "/a/../a/b.js"));
            foreach (string bad in new[] { "/../secret", "/%2e%2e/secret", "/%2E%2E%2fsecret", "/../web2/x.js", "/c:/x", "/index.html:stream" })
                Assert.Null(Http.StaticFile(root, bad));
        }
    }
}
