namespace FuturesTester.Web;

/// <summary>
/// Who may talk to this web service: only pages on this computer.
///
/// <list type="bullet">
///   <item>The <c>Host</c> must be 127.0.0.1 or localhost, with at most a numeric
///         port — a page on another domain that gets a browser to send here
///         (DNS rebinding) carries its own name there.</item>
///   <item>Safe methods (GET, HEAD, OPTIONS) are the page, its scripts and files;
///         only <c>/api/</c> requests coming from another site are refused.</item>
///   <item>Any other method is a command: it is refused when
///         <c>Sec-Fetch-Site</c> or <c>Origin</c> says it came from another site.</item>
/// </list>
/// </summary>
public static class LocalOnly
{
    private static readonly string[] Hosts = ["127.0.0.1", "localhost"];

    /// <summary>Why this computer will not answer, or null.</summary>
    public static string? Refuse(string method, string? host, string? origin, string? fetchSite, string? path = null)
    {
        if (!IsLocalHost(host))
            return $"Сайт отвечает только этому компьютеру (адрес «{host}» не 127.0.0.1 / localhost)";

        // Reading pages and files is never refused by Origin, because a browser sends Origin even
        // on some same-origin requests. The "cross-site" or "same-site" pattern applies to
        // fetchSite as a whole.
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method))
            return path is not null && path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                   && fetchSite is "cross-site" or "same-site"
                ? "Запрос пришёл со страницы другого сайта — не выполнен"
                : null;

        // "none" is a request typed or bookmarked by the user. An absent header, as from older
        // browsers or non-browser tools, passes this check and falls to the Origin check.
        if (fetchSite is { Length: > 0 } site && site != "same-origin" && site != "none")
            return "Команда пришла со страницы другого сайта — не выполнена";
        // host cannot be null here, because IsLocalHost already refused a null or empty host.
        if (origin is { Length: > 0 } from && !SameSite(from, host!))
            return "Команда пришла со страницы другого сайта — не выполнена";
        return null;
    }

    /// <summary>127.0.0.1 or localhost, optionally followed by a numeric port.</summary>
    public static bool IsLocalHost(string? host)
    {
        if (string.IsNullOrEmpty(host)) return false;            // HTTP/1.0 or a hand-built request
        var parts = host.Split(':');
        // IPv6 literals such as "[::1]:5000" contain several colons and are always refused.
        // "localhost:" with an empty port is refused too.
        if (parts.Length > 2 || parts.Length == 2 && (parts[1].Length == 0 || !parts[1].All(char.IsAsciiDigit)))
            return false;
        return Hosts.Contains(parts[0], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>An http origin on this computer with the same port as the request's host.</summary>
    private static bool SameSite(string origin, string host)
    {
        if (origin == "null") return false;
        // Only http is accepted, since this service is served locally over plain http. An https
        // page on localhost counts as another site.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp
            || !IsLocalHost(uri.Authority))
            return false;
        // Ports are compared as text, so "localhost:080" and "localhost:80" count as different.
        return PortOf(uri.Authority) == PortOf(host);
    }

    private static string PortOf(string authority)
    {
        var bracket = authority.LastIndexOf(']');
        var colon = authority.LastIndexOf(':');
        // No colon after any ']' means no port, so the default http port is used. For example,
        // "localhost:5000" gives "5000" and "localhost" gives "80".
        if (colon <= bracket) return "80";
        return authority[(colon + 1)..];
    }

    /// <summary>Refuses every request that <see cref="Refuse"/> has a reason for, with 403.</summary>
    public static IApplicationBuilder UseLocalOnly(this IApplicationBuilder app)
        => app.Use(async (context, next) =>
        {
            var request = context.Request;
            // Missing headers arrive as empty strings, which Refuse treats the same as absent.
            if (Refuse(request.Method,
                       request.Host.HasValue ? request.Host.Value : null,
                       request.Headers.Origin.ToString(),
                       request.Headers["Sec-Fetch-Site"].ToString(),
                       request.Path.Value) is { } reason)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { error = reason });
                return;
            }
            await next(context);
        });
}
