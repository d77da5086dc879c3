/*
 * Implements SSO login as a browser round trip through loopback. It opens the system browser at
 * the server's client-login page and waits on a temporary local HTTP listener for a callback
 * carrying a ticket. It then posts that ticket to the server in exchange for a client token. The
 * session lives in _session and is mirrored into the Auth section of the config loaded in the
 * constructor, which Persist and ClearSession write back. ValidateAsync checks the token against
 * the server, and LogoutAsync notifies the server before clearing locally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxneLia.Core.Auth;
using IxneLia.Core.Config;

namespace IxneLia.Core.Services;

/// <summary>
/// 狐火 SSO 客户端鉴权：打开官网客户端登录页 → EVE SSO → 回到本地
/// http://127.0.0.1:{port}/callback?ticket=... → 服务端换取访问令牌（有效期取自响应 expiresIn），
/// GET /api/client/me 校验有效性。
/// </summary>
public sealed class RemoteAuthService : IAuthService, IDisposable
{
    /// <summary>
    /// Upper bound on waiting for the browser callback. After 5 minutes, LoginAsync returns the
    /// cancel/timeout result.
    /// </summary>
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);

    private const string DefaultServerBase = "https://almevo.example";
    private const string CallbackPath = "/callback";

    private readonly ConfigService _config;
    /// <summary>
    /// Loaded once and reused for every save, so all auth writes go through this one instance.
    /// </summary>
    private readonly AppConfig _appConfig;
    private readonly HttpClient _http;
    private readonly string _serverBase;

    private AuthSession? _session;
    private bool _disposed;

    public RemoteAuthService(ConfigService config, string? serverBase = null)
    {
        _config = config;
        _appConfig = config.Load();
        // Trailing slashes are trimmed so endpoint paths can be appended directly.
        _serverBase = (serverBase ?? DefaultServerBase).TrimEnd('/');
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

        // A stored session is restored only when the mode name matches "AlmevoSso" (ignoring
        // case), the token is non-empty and the expiry is still in the future. Otherwise the
        // service starts signed out and leaves the file untouched.
        if (string.Equals(_appConfig.Auth.Mode, "AlmevoSso", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(_appConfig.Auth.Token))
        {
            if (_appConfig.Auth.ExpiresAt is { } exp && exp > DateTime.UtcNow)
                _session = new AuthSession(_appConfig.Auth.CharacterName ?? string.Empty, _appConfig.Auth.Token!, exp);
        }
    }

    public AuthMode Mode => AuthMode.AlmevoSso;
    public AuthSession? CurrentSession => _session;
    public event EventHandler? SessionChanged;

    public async Task<AuthResult> LoginAsync(CancellationToken ct = default)
    {
        try
        {
            // The OS picks a free port, and HttpListener then binds it. If the listener fails to
            // start, the general catch below reports it.
            var port = GetFreeLoopbackPort();
            using var listener = new HttpListener();
            // HttpListener prefixes must end with '/'. The callback URL sent to the server omits
            // it, and ListenForTicketAsync accepts the path either way.
            listener.Prefixes.Add($"http://127.0.0.1:{port}{CallbackPath}/");
            listener.Start();
            // The listener loop stops either through this token or when the listener is disposed
            // as this method returns.
            using var callbackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // RunContinuationsAsynchronously keeps the awaiting login code from running inline on
            // the listener's thread when the ticket is set.
            var ticketTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // This task is not awaited; its only output is the result it sets on ticketTcs.
            _ = Task.Run(() => ListenForTicketAsync(listener, ticketTcs, callbackCts.Token), ct);

            var callbackUrl = $"http://127.0.0.1:{port}{CallbackPath}";
            // The callback URL is escaped into the cb query parameter so the server knows where to
            // send the ticket.
            var loginUrl = _serverBase + "/sso/client-login?cb=" + Uri.EscapeDataString(callbackUrl);
            // UseShellExecute opens the URL in the default browser.
            Process.Start(new ProcessStartInfo { FileName = loginUrl, UseShellExecute = true });

            // A timeout raises TimeoutException and cancellation raises
            // OperationCanceledException, and both map to the cancel message below.
            var ticket = await ticketTcs.Task.WaitAsync(LoginTimeout, callbackCts.Token);
            return await ExchangeTicketAsync(ticket, ct);
        }
        catch (Exception e) when (e is OperationCanceledException or TimeoutException)
        {
            return new AuthResult(false, null, "登录已取消或超时，请重试。");
        }
        catch (Exception ex)
        {
            // Any other failure, including a listener that cannot start or a failed exchange
            // request, returns the exception message instead of throwing.
            return new AuthResult(false, null, "登录失败：" + ex.Message);
        }
    }

    public async Task<bool> ValidateAsync(CancellationToken ct = default)
    {
        if (_session == null) return false;
        // Local expiry is checked first, which skips the network call and clears expired state.
        if (_session.ExpiresAt <= DateTime.UtcNow)
        {
            ClearSession();
            return false;
        }
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _serverBase + "/api/client/me");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _session.Token);
            using var resp = await _http.SendAsync(req, ct);
            // Only 401/403 or a loggedIn of false clears the session. Other non-success codes and
            // exceptions return true, so an unreachable server does not sign the user out.
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                ClearSession();
                return false;
            }
            if (!resp.IsSuccessStatusCode) return true;
            var json = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
            // A missing loggedIn counts as logged out. A non-boolean value makes GetBoolean throw,
            // and the catch below then keeps the session.
            if (!json.TryGetProperty("loggedIn", out var li) || !li.GetBoolean())
            {
                ClearSession();
                return false;
            }
            if (json.TryGetProperty("characterName", out var nameEl))
            {
                var name = nameEl.GetString();
                if (!string.IsNullOrEmpty(name) && name != _session.CharacterName)
                {
                    // A name change replaces the session record and is saved, but SessionChanged
                    // is not raised on this path.
                    _session = new AuthSession(name, _session.Token, _session.ExpiresAt);
                    Persist();
                }
            }
            return true;
        }
        catch
        {
            return true;
        }
    }

    public async Task LogoutAsync()
    {
        // The server is notified with CancellationToken.None and any failure is ignored. Local
        // clearing runs afterwards in every case, even when no session existed.
        if (_session is not null)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _serverBase + "/sso/client-logout");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _session.Token);
                using var resp = await _http.SendAsync(req, CancellationToken.None);
            }
            catch { }
        }

        ClearSession();
    }

    private void ClearSession()
    {
        // Resets the Auth section, saves it and raises SessionChanged, even when the session was
        // already null.
        _session = null;
        _appConfig.Auth.Mode = "AlmevoSso";
        _appConfig.Auth.CharacterName = null;
        _appConfig.Auth.Token = null;
        _appConfig.Auth.ExpiresAt = null;
        _config.Save(_appConfig);
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private static async Task ListenForTicketAsync(HttpListener listener, TaskCompletionSource<string> ticketTcs, CancellationToken ct)
    {
        // Serves requests until one carries a ticket. Wrong paths get 404 and a missing ticket
        // gets 400, and the loop keeps waiting so the user can retry from the browser.
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Any failure to get a context, including cancellation or a closed listener, ends the
            // loop without setting the result, so LoginAsync finishes through its timeout or
            // token.
            try { ctx = await listener.GetContextAsync().WaitAsync(ct); }
            catch { break; }

            var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
            if (path != CallbackPath && path != CallbackPath + "/")
            {
                WriteHtml(ctx.Response, 404, "Not Found", "未知路径，请关闭本页面。");
                continue;
            }

            var ticket = ctx.Request.QueryString["ticket"];
            if (string.IsNullOrEmpty(ticket))
            {
                WriteHtml(ctx.Response, 400, "缺少 ticket", "授权未完成，请返回狐火重新登录。");
                continue;
            }

            WriteHtml(ctx.Response, 200, "登录成功", "官网授权完成，请回到狐火客户端继续。");
            // The browser gets its page before the ticket is released. TrySetResult does not throw
            // if a result is already set.
            ticketTcs.TrySetResult(ticket);
            return;
        }
    }

    private async Task<AuthResult> ExchangeTicketAsync(string ticket, CancellationToken ct)
    {
        // Sent as JSON in the form {"ticket": ...}.
        var req = new { ticket };
        using var resp = await _http.PostAsJsonAsync(_serverBase + "/sso/client-ticket", req, ct);
        // The body is parsed as JSON before the status check, so an error response whose body is
        // not JSON throws and becomes a "登录失败" message in LoginAsync.
        var json = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = json.TryGetProperty("error", out var e) ? e.GetString() : $"HTTP {(int)resp.StatusCode}";
            return new AuthResult(false, null, "换取登录态失败：" + err);
        }

        var token = json.TryGetProperty("clientToken", out var tok) ? tok.GetString() : null;
        var name = json.TryGetProperty("characterName", out var nm) ? nm.GetString() : null;
        // The lifetime defaults to 604800 s (7 days) when expiresIn is absent. For example,
        // expiresIn 3600 gives an expiry one hour from now in UTC.
        var expiresIn = json.TryGetProperty("expiresIn", out var ei) ? ei.GetInt32() : 604800;
        if (string.IsNullOrEmpty(token))
            return new AuthResult(false, null, "服务端未返回 clientToken，请重试。");

        // The session is saved before SessionChanged fires, so handlers see the persisted state.
        _session = new AuthSession(name ?? string.Empty, token, DateTime.UtcNow.AddSeconds(expiresIn));
        Persist();
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return new AuthResult(true, _session.CharacterName, null);
    }

    /// <summary>
    /// Callers must set _session first, because the null-forgiving access throws otherwise.
    /// </summary>
    private void Persist()
    {
        _appConfig.Auth.Mode = "AlmevoSso";
        _appConfig.Auth.CharacterName = _session!.CharacterName;
        _appConfig.Auth.Token = _session.Token;
        _appConfig.Auth.ExpiresAt = _session.ExpiresAt;
        _config.Save(_appConfig);
    }

    private static int GetFreeLoopbackPort()
    {
        // Port 0 asks the OS for an unused loopback port. The port is read and then released so
        // HttpListener can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WriteHtml(HttpListenerResponse resp, int status, string title, string message)
    {
        try
        {
            // Title and message are concatenated into the HTML as given. ListenForTicketAsync
            // passes only fixed strings.
            var html = "<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>" + title +
                       " — ALMEVO</title></head><body style=\"background:#0d0d0d;color:#f2ede4;font-family:'Segoe UI','Microsoft YaHei',sans-serif;" +
                       "display:flex;align-items:center;justify-content:center;min-height:100vh;margin:0;\">" +
                       "<div style=\"text-align:center;border:1px solid rgba(212,175,55,.35);border-radius:10px;padding:40px 48px;background:#161616;\">" +
                       "<h1 style=\"color:#d4af37;font-size:22px;margin:0 0 12px;\">" + title + "</h1>" +
                       "<p style=\"font-size:14px;color:#e8e2d8;margin:0;\">" + message + "</p>" +
                       "</div></body></html>";
            var buf = Encoding.UTF8.GetBytes(html);
            resp.StatusCode = status;
            resp.ContentType = "text/html; charset=utf-8";
            resp.OutputStream.Write(buf, 0, buf.Length);
        }
        catch { }
        finally { try { resp.Close(); } catch { } }
    }

    public void Dispose()
    {
        // Only the HttpClient is disposed; the session and config are left as they are.
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
    }
}
