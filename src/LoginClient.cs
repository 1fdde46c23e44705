/*
 * Talks to the launcher's own server over HTTP. Every JSON answer comes back as a dictionary; a
 * non-success status throws ServiceException with the body's "error" code, and no answer throws
 * ServiceException with status 0. The session (bearer token and account id) is kept per Windows
 * user under local application data, protected with ProtectedData, and is read back only for the
 * origin it was made on. PackageSession pins the session it was made with, so an install can tell
 * when the player signed out or switched accounts while it ran.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>Лаунчерын серверийн үйлчлүүлэгч.</summary>
internal sealed class LoginClient : IDisposable {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  readonly HttpClient http = new HttpClient();
  readonly string origin;
  string token, userId;

  internal LoginClient(string origin) {
    this.origin = (origin ?? "").Trim().TrimEnd('/');
    if (IsConfigured) Load();
  }

  static string SessionFile {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalroNor", "session.dat"); }
  }

  /// <summary>
  /// True for a loopback host typed with or without scheme and port, e.g. "127.0.0.1",
  /// "localhost:48761" or "http://[::1]:48761".
  /// </summary>
  internal static bool IsLocalOrigin(string text) {
    text = (text ?? "").Trim();
    IPAddress address;
    if (IPAddress.TryParse(text, out address)) return IPAddress.IsLoopback(address);
    Uri uri;
    return text.Length > 0 && Uri.TryCreate(text.Contains("://") ? text : "http://" + text,
      UriKind.Absolute, out uri) && uri.IsLoopback;
  }

  internal bool IsLocal { get { return IsLocalOrigin(origin); } }

  internal bool IsConfigured {
    get {
      Uri uri;
      return Uri.TryCreate(origin, UriKind.Absolute, out uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
  }

  /// <summary>The signed-in account's id, or null when there is no session.</summary>
  internal string SavedUserId { get { return token == null ? null : userId; } }

  internal Task<Dictionary<string, object>> GetAsync(string path, CancellationToken ct) {
    return JsonAsync(HttpMethod.Get, path, null, token, ct);
  }

  internal Task<Dictionary<string, object>> PostAsync(string path, object body, CancellationToken ct) {
    return JsonAsync(HttpMethod.Post, path,
      new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json"), token, ct);
  }

  internal Task<Dictionary<string, object>> UploadAsync(string path, byte[] body, CancellationToken ct) {
    var content = new ByteArrayContent(body);
    content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
    return JsonAsync(HttpMethod.Post, path, content, token, ct);
  }

  internal Task<Dictionary<string, object>> PostFileAsync(string path, string gameId, byte[] body,
      CancellationToken ct) {
    return UploadAsync(path + "?game=" + Uri.EscapeDataString(gameId), body, ct);
  }

  /// <summary>
  /// Opens the server's sign-in page for the provider in the browser, then polls the server until
  /// the browser sign-in completes or the server refuses it.
  /// </summary>
  internal Task<LoginResult> SignInAsync(string provider, CancellationToken ct) {
    return Attempt(async delegate {
      string request = Text(await PostAsync("/auth/start", new { provider }, ct), "request");
      using (Process.Start(origin + "/auth/" + Uri.EscapeDataString(provider) + "?request="
          + Uri.EscapeDataString(request))) {}
      while (true) {
        await Task.Delay(1000, ct);
        var answer = await PostAsync("/auth/poll", new { request }, ct);
        if (Text(answer, "token") != null) return answer;
      }
    });
  }

  /// <summary>Registering first creates the account, then signs in with the same name and password.</summary>
  internal Task<LoginResult> PasswordAsync(string username, string password, bool register,
      CancellationToken ct) {
    return Attempt(async delegate {
      if (register) await PostAsync("/auth/register", new { username, password }, ct);
      return await PostAsync("/auth/login", new { username, password }, ct);
    });
  }

  /// <summary>
  /// Forgets the session here first, so a failed server call cannot keep the player signed in.
  /// Throws when the saved copy cannot be deleted; answers whether the server took the sign-out.
  /// </summary>
  internal async Task<bool> LogoutAsync(CancellationToken ct) {
    string old = token;
    if (old == null) return false;
    token = null;
    userId = null;
    if (File.Exists(SessionFile)) File.Delete(SessionFile);
    try {
      await JsonAsync(HttpMethod.Post, "/auth/logout", null, old, ct);
      return true;
    } catch (ServiceException) {
      return false;
    }
  }

  public void Dispose() { http.Dispose(); }

  /// <summary>
  /// Runs a sign-in exchange and keeps the session it answers with. No answer or a 5xx is
  /// Unavailable, another refusal is Rejected with the server's code.
  /// </summary>
  async Task<LoginResult> Attempt(Func<Task<Dictionary<string, object>>> exchange) {
    if (!IsConfigured) return new LoginResult(LoginStatus.NotConfigured);
    Dictionary<string, object> answer;
    try {
      answer = await exchange();
    } catch (OperationCanceledException) {
      return new LoginResult(LoginStatus.Cancelled);
    } catch (ServiceException error) {
      return error.Status == 0 || error.Status >= 500
        ? new LoginResult(LoginStatus.Unavailable, null, error.Error)
        : new LoginResult(LoginStatus.Rejected, null, error.Error);
    }
    token = Text(answer, "token");
    userId = Text(answer, "account_id");
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
      File.WriteAllBytes(SessionFile, ProtectedData.Protect(
        Encoding.UTF8.GetBytes(origin + "\n" + token + "\n" + userId), null, DataProtectionScope.CurrentUser));
    } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
        || error is CryptographicException) {
      token = null;
      userId = null;
      return new LoginResult(LoginStatus.StorageError);
    }
    return new LoginResult(LoginStatus.SignedIn, userId, null, answer);
  }

  /// <summary>Reads the saved session back when it was made on this origin.</summary>
  void Load() {
    try {
      string[] saved = Encoding.UTF8.GetString(ProtectedData.Unprotect(
        File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser)).Split('\n');
      if (saved.Length == 3 && saved[0] == origin && saved[1].Length > 0) {
        token = saved[1];
        userId = saved[2];
      }
    } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
        || error is CryptographicException) {}
  }

  static string Text(Dictionary<string, object> answer, string key) {
    object value;
    return answer.TryGetValue(key, out value) ? value as string : null;
  }

  async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content,
      string bearer, CancellationToken ct) {
    if (!IsConfigured) throw new ServiceException(0, "not_configured");
    var request = new HttpRequestMessage(method, origin + path) { Content = content };
    if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
    HttpResponseMessage response;
    try {
      response = await http.SendAsync(request, ct);
    } catch (HttpRequestException) {
      throw new ServiceException(0, "unavailable");
    } catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
      // HttpClient reports its own timeout as a cancellation that nobody asked for.
      throw new ServiceException(0, "timeout");
    }
    if (response.IsSuccessStatusCode) return response;
    using (response) {
      var body = Parse(await response.Content.ReadAsStringAsync());
      throw new ServiceException((int)response.StatusCode, Text(body, "error") ?? "");
    }
  }

  async Task<Dictionary<string, object>> JsonAsync(HttpMethod method, string path, HttpContent content,
      string bearer, CancellationToken ct) {
    using (var response = await SendAsync(method, path, content, bearer, ct))
      return Parse(await response.Content.ReadAsStringAsync());
  }

  /// <summary>An answer that is not a JSON object reads as an empty one.</summary>
  static Dictionary<string, object> Parse(string text) {
    try {
      return Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
    } catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) {
      return new Dictionary<string, object>();
    }
  }

  /// <summary>Deadlock's translation package, fetched under the session current when it was made.</summary>
  internal sealed class PackageSession {
    readonly LoginClient client;
    readonly string token;

    internal PackageSession(LoginClient client) {
      this.client = client;
      token = client.token;
      Scope = client.userId ?? "";
    }

    /// <summary>The account the install belongs to; it marks the install's owner and keys the cache.</summary>
    internal string Scope { get; private set; }

    /// <summary>{sha256, version, size} of the current package; 403 not_member without access.</summary>
    internal Task<Dictionary<string, object>> ManifestAsync(CancellationToken ct) {
      return client.JsonAsync(HttpMethod.Get, "/packages/deadlock", null, token, ct);
    }

    internal async Task<byte[]> PackageAsync(string sha, int size, CancellationToken ct) {
      using (var response = await client.SendAsync(HttpMethod.Get, "/packages/deadlock/" + sha, null, token, ct)) {
        if (response.Content.Headers.ContentLength > size) throw new InvalidDataException();
        return await response.Content.ReadAsByteArrayAsync();
      }
    }

    /// <summary>Throws when the player signed out or in again since this session was made.</summary>
    internal void EnsureCurrent() {
      if (client.token != token) throw new OperationCanceledException();
    }
  }
}
