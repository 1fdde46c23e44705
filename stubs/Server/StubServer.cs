/*
 * Stand-in for the launcher's server: in memory, for tests and local trials, never for players.
 * It answers the paths LoginClient and the owner screen call, with JSON bodies and
 * {"error": code} refusals, and handles one request at a time. It also plays the sign-in providers:
 * opening /auth/{provider}?request=R completes that pending sign-in for "{provider}-player".
 * Run: mono Server.exe --owner NAME [--port 48761]
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Route picks a handler by method and path, and a Refusal thrown anywhere below becomes that
/// status with its code, while any other exception becomes 500 server_error. Answers that are byte
/// arrays go out as zip, strings as HTML and anything else as serialized JSON. Bearer tokens map to
/// accounts in sessions, and every /admin/ POST needs a caller whose name matches the owner name,
/// ignoring case. A provider sign-in must go in this order: /auth/start stores the request as null,
/// opening the provider page stores a sign-in answer for it, and /auth/poll returns that answer
/// once and then removes it. Grants are keyed "library" or "game:" plus the game id, and a package
/// is served only to a caller with an active grant and only when the requested hash equals the
/// SHA-256 that the manifest reports as both sha256 and version.
/// </summary>
internal sealed class StubServer : IDisposable {
  sealed class Account {
    public string Id, Name, Password;
    // "library" or "game:" + game id; the end is Unix seconds, 0 for none.
    public readonly Dictionary<string, long> Grants = new Dictionary<string, long>();
  }

  sealed class Refusal : Exception {
    public readonly int Status;
    public Refusal(int status, string code) : base(code) { Status = status; }
  }

  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  static readonly string[] Providers = { "discord", "google" };
  readonly HttpListener listener = new HttpListener();
  readonly string owner;
  readonly Random random = new Random();
  readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
  readonly Dictionary<string, Account> byName = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
  readonly Dictionary<string, int> failures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
  readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
  // A pending provider sign-in maps to null until its page is opened, then to the sign-in answer.
  readonly Dictionary<string, Dictionary<string, object>> pending = new Dictionary<string, Dictionary<string, object>>();
  readonly Dictionary<string, byte[]> packages = new Dictionary<string, byte[]>();

  internal StubServer(int port, string owner) {
    this.owner = owner;
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
  }

  internal void Start() {
    listener.Start();
    new Thread(delegate () {
      while (true) {
        HttpListenerContext context;
        try { context = listener.GetContext(); } catch (Exception) { return; }
        Serve(context);
      }
    }) { IsBackground = true }.Start();
  }

  internal void Stop() { listener.Close(); }

  public void Dispose() { Stop(); }

  static void Main(string[] args) {
    int port = 48761;
    string name = null;
    for (int i = 0; i + 1 < args.Length; i += 2)
      if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
      else if (args[i] == "--owner") name = args[i + 1];
    if (string.IsNullOrEmpty(name)) {
      Console.Error.WriteLine("usage: Server.exe --owner NAME [--port N]");
      Environment.Exit(2);
    }
    new StubServer(port, name).Start();
    Console.WriteLine("Stand-in server on http://127.0.0.1:" + port + "/, owner " + name);
    Thread.Sleep(Timeout.Infinite);
  }

  void Serve(HttpListenerContext context) {
    var response = context.Response;
    object answer;
    try {
      answer = Route(context.Request);
    } catch (Refusal refusal) {
      response.StatusCode = refusal.Status;
      answer = Error(refusal.Message);
    } catch (Exception) {
      response.StatusCode = 500;
      answer = Error("server_error");
    }
    var bytes = answer as byte[];
    if (bytes != null) response.ContentType = "application/zip";
    else if (answer is string) response.ContentType = "text/html; charset=utf-8";
    else response.ContentType = "application/json";
    bytes = bytes ?? Encoding.UTF8.GetBytes(answer as string ?? Json.Serialize(answer));
    try {
      response.ContentLength64 = bytes.Length;
      response.OutputStream.Write(bytes, 0, bytes.Length);
      response.Close();
    } catch (Exception) {}
  }

  static Dictionary<string, object> Error(string code) {
    return new Dictionary<string, object> { { "error", code } };
  }

  /// <summary>Answers a JSON-able object, an HTML page (string) or package bytes.</summary>
  object Route(HttpListenerRequest request) {
    string path = request.Url.AbsolutePath, game = request.QueryString["game"] ?? "";
    if (request.HttpMethod == "GET") {
      if (path == "/api/products") return Map("products", packages.Keys.ToArray());
      if (path == "/me") return Fields(Caller(request), game);
      if (path.StartsWith("/auth/")) return ProviderPage(path.Substring(6), request.QueryString["request"]);
      if (path.StartsWith("/packages/")) return Package(Caller(request), path.Substring(10).Split('/'));
      throw new Refusal(404, "not_found");
    }
    if (request.HttpMethod != "POST") throw new Refusal(405, "method_not_allowed");
    if (path.StartsWith("/admin/") && !IsOwner(Caller(request))) throw new Refusal(403, "admin_only");
    if (path == "/admin/package") return Upload(game, request);
    var body = ReadJson(request);
    switch (path) {
      case "/auth/register": return Register(Text(body, "username"), Text(body, "password"));
      case "/auth/login": return Login(Text(body, "username"), Text(body, "password"));
      case "/auth/start":
        Provider(Text(body, "provider"));
        string id = NewToken();
        pending[id] = null;
        return Map("request", id);
      case "/auth/poll":
        id = Text(body, "request") ?? "";
        if (!pending.ContainsKey(id)) throw new Refusal(404, "unknown_request");
        var answer = pending[id];
        if (answer == null) return Map("status", "pending");
        pending.Remove(id);
        return answer;
      case "/auth/logout":
        Caller(request);
        sessions.Remove(Bearer(request));
        return new Dictionary<string, object>();
      case "/admin/search": return Fields(Find(Text(body, "account_id")), Text(body, "game") ?? "");
      case "/admin/grant":
      case "/admin/revoke":
        // The owner screen sends "id", the older Grant/Revoke "account_id".
        var account = Find(Text(body, "id") ?? Text(body, "account_id"));
        game = Text(body, "game") ?? "";
        string key = GrantKey(Text(body, "scope"), game);
        if (path == "/admin/revoke") account.Grants.Remove(key);
        else account.Grants[key] = End(body.ContainsKey("expires_at") ? body["expires_at"] : null);
        return Fields(account, game);
    }
    throw new Refusal(404, "not_found");
  }

  object Register(string name, string password) {
    if (name == null || !Regex.IsMatch(name, "\\A[A-Za-z0-9А-Яа-яЁёӨөҮү._-]{3,32}\\z"))
      throw new Refusal(400, "invalid_username");
    if (password == null || password.Length < 12 || password.Length > 128)
      throw new Refusal(400, "invalid_password");
    if (byName.ContainsKey(name)) throw new Refusal(409, "username_taken");
    return Map("account_id", NewAccount(name, password).Id);
  }

  /// <summary>Five failures in a row lock the name until the stand-in restarts.</summary>
  object Login(string name, string password) {
    name = name ?? "";
    int failed;
    failures.TryGetValue(name, out failed);
    if (failed >= 5) throw new Refusal(429, "too_many_attempts");
    Account account;
    if (!byName.TryGetValue(name, out account) || account.Password == null || account.Password != password) {
      failures[name] = failed + 1;
      throw new Refusal(401, "invalid_credentials");
    }
    failures.Remove(name);
    return SignIn(account);
  }

  string ProviderPage(string provider, string request) {
    Provider(provider);
    if (request == null || !pending.ContainsKey(request)) throw new Refusal(404, "unknown_request");
    Account account;
    if (!byName.TryGetValue(provider + "-player", out account)) account = NewAccount(provider + "-player", null);
    pending[request] = SignIn(account);
    return "<!doctype html><title>ZalroNor</title><p>Signed in as " + account.Name
      + " (stand-in " + provider + "). You can close this page.</p>";
  }

  object Package(Account account, string[] parts) {
    string game = parts[0];
    if (!Active(account, "game:" + game) && !Active(account, "library")) throw new Refusal(403, "not_member");
    byte[] bytes;
    if (!packages.TryGetValue(game, out bytes)) throw new Refusal(404, "no_package");
    string sha = Sha256(bytes);
    if (parts.Length == 1)
      return new Dictionary<string, object> { { "sha256", sha }, { "version", sha }, { "size", bytes.Length } };
    if (parts.Length == 2 && parts[1] == sha) return bytes;
    throw new Refusal(404, "no_package");
  }

  object Upload(string game, HttpListenerRequest request) {
    if (game.Length == 0) throw new Refusal(400, "invalid_game");
    var body = new MemoryStream();
    request.InputStream.CopyTo(body);
    byte[] bytes = body.ToArray();
    try {
      using (new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {}
    } catch (InvalidDataException) {
      throw new Refusal(400, "invalid_package");
    }
    packages[game] = bytes;
    return Map("game_id", game);
  }

  Dictionary<string, object> Fields(Account account, string game) {
    long end, libraryEnd;
    account.Grants.TryGetValue("game:" + game, out end);
    account.Grants.TryGetValue("library", out libraryEnd);
    return new Dictionary<string, object> {
      { "account_id", account.Id }, { "name", account.Name }, { "game", game }, { "admin", IsOwner(account) },
      { "active", Active(account, "game:" + game) }, { "expires_at", end },
      { "library_active", Active(account, "library") }, { "library_expires", libraryEnd },
    };
  }

  static bool Active(Account account, string key) {
    long end;
    return account.Grants.TryGetValue(key, out end)
      && (end == 0 || end > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
  }

  static string GrantKey(string scope, string game) {
    if (scope == "library") return "library";
    if (scope != "game") throw new Refusal(400, "invalid_scope");
    if (game.Length == 0) throw new Refusal(400, "invalid_game");
    return "game:" + game;
  }

  /// <summary>expires_at comes as null, a number or a numeric string; null means no end.</summary>
  static long End(object value) {
    try {
      return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    } catch (Exception error) when (error is FormatException || error is InvalidCastException
        || error is OverflowException) {
      throw new Refusal(400, "invalid_expires_at");
    }
  }

  bool IsOwner(Account account) { return string.Equals(account.Name, owner, StringComparison.OrdinalIgnoreCase); }

  static void Provider(string name) {
    if (!Providers.Contains(name)) throw new Refusal(400, "unknown_provider");
  }

  Account Find(string id) {
    Account account;
    if (id == null || !accounts.TryGetValue(id, out account)) throw new Refusal(404, "unknown_account");
    return account;
  }

  Account Caller(HttpListenerRequest request) {
    Account account;
    if (!sessions.TryGetValue(Bearer(request), out account)) throw new Refusal(401, "unauthorized");
    return account;
  }

  static string Bearer(HttpListenerRequest request) {
    string header = request.Headers["Authorization"] ?? "";
    return header.StartsWith("Bearer ") ? header.Substring(7).Trim() : "";
  }

  Account NewAccount(string name, string password) {
    string id;
    do id = random.Next(1, 10).ToString(CultureInfo.InvariantCulture) + random.Next(0, 1000000000).ToString("D9", CultureInfo.InvariantCulture);
    while (accounts.ContainsKey(id));
    var account = new Account { Id = id, Name = name, Password = password };
    accounts[id] = account;
    byName[name] = account;
    return account;
  }

  Dictionary<string, object> SignIn(Account account) {
    string token = NewToken();
    sessions[token] = account;
    return new Dictionary<string, object> { { "token", token }, { "account_id", account.Id }, { "name", account.Name } };
  }

  static string NewToken() {
    var bytes = new byte[24];
    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
    return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
  }

  static Dictionary<string, object> ReadJson(HttpListenerRequest request) {
    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
      try {
        return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
      } catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) {
        throw new Refusal(400, "invalid_json");
      }
    }
  }

  static string Text(Dictionary<string, object> body, string key) {
    object value;
    return body.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
  }

  static Dictionary<string, object> Map(string key, object value) {
    return new Dictionary<string, object> { { key, value } };
  }

  static string Sha256(byte[] bytes) {
    using (var sha = SHA256.Create())
      return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
  }
}
