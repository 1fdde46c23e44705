/*
 * LoginClient against the in-process stand-in server (stubs/Server/StubServer.cs), called the way
 * the launcher calls it. Every LoginClient shares one saved session file, so these tests live in
 * one class, which xunit never runs in parallel with itself; each test starts its own stand-in and
 * signs in its own fresh accounts, so the order does not matter.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class LoginClientTests : IDisposable {
  const string Owner = "owner", Password = "correct horse battery";
  static readonly CancellationToken None = CancellationToken.None;
  readonly int port = FreePort();
  readonly string origin;
  readonly StubServer server;

  public LoginClientTests() {
    origin = "http://127.0.0.1:" + port;
    server = new StubServer(port, Owner);
    server.Start();
  }

  public void Dispose() { server.Dispose(); }

  static int FreePort() {
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    int free = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return free;
  }

  /// <summary>
  /// With no name, "p" plus twelve hex digits from a new GUID gives a fresh account. The third
  /// argument true registers it, and the assertion stops any test whose sign-in fails.
  /// </summary>
  async Task<LoginClient> SignIn(string name = null) {
    var client = new LoginClient(origin);
    var result = await client.PasswordAsync(name ?? "p" + Guid.NewGuid().ToString("N").Substring(0, 12),
      Password, true, None);
    Assert.Equal(LoginStatus.SignedIn, result.Status);
    return client;
  }

  static void AssertRefused(int status, string error, ServiceException refusal) {
    // Joining status and error into one string makes a failure message show both values together.
    Assert.Equal(status + " " + error, refusal.Status + " " + refusal.Error);
  }

  [Fact]
  public async Task RegistersSignsInAndKeepsTheSessionForItsOrigin() {
    LoginResult result;
    using (var client = new LoginClient(origin)) {
      result = await client.PasswordAsync("Бат-Эрдэнэ", Password, true, None);
      Assert.Equal(LoginStatus.SignedIn, result.Status);
      // The account id from sign-in must match what the server reports for the session token.
      Assert.Equal(result.UserId, (await client.GetAsync("/me?game=deadlock", None))["account_id"]);
    }
    using (var again = new LoginClient(origin)) Assert.Equal(result.UserId, again.SavedUserId);
    using (var other = new LoginClient("http://localhost:" + port)) Assert.Null(other.SavedUserId);
  }

  [Fact]
  public async Task MapsRefusalsTheLauncherShows() {
    using (var client = await SignIn("taken-name")) {
      string name = "taken-name";
      // Registering the taken name in upper case still fails, so the server compares names without
      // regard to case.
      var results = new List<LoginResult> { await client.PasswordAsync(name.ToUpperInvariant(), Password, true, None) };
      // Five wrong passwords each give invalid_credentials; the sixth attempt, with the right
      // password, is refused as too_many_attempts.
      for (int i = 0; i < 5; i++) results.Add(await client.PasswordAsync(name, "wrong password", false, None));
      results.Add(await client.PasswordAsync(name, Password, false, None));
      Assert.All(results, result => Assert.Equal(LoginStatus.Rejected, result.Status));
      Assert.Equal(new[] { "username_taken", "invalid_credentials", "invalid_credentials", "invalid_credentials",
        "invalid_credentials", "invalid_credentials", "too_many_attempts" }, results.Select(result => result.Error));
    }
    // A second free port has no server, so the request cannot connect and reports Unavailable
    // rather than throwing.
    using (var nobody = new LoginClient("http://127.0.0.1:" + FreePort()))
      Assert.Equal(LoginStatus.Unavailable, (await nobody.PasswordAsync("nobody", Password, false, None)).Status);
    // An already-cancelled token yields a Cancelled result instead of an exception.
    using (var client = new LoginClient(origin))
      Assert.Equal(LoginStatus.Cancelled, (await client.PasswordAsync("nobody", Password, false, new CancellationToken(true))).Status);
  }

  [Fact]
  public async Task SignsOutHereAndOnTheServer() {
    // stale loads the saved session before logout, so it keeps the old token after client signs
    // out.
    using (var client = await SignIn())
    using (var stale = new LoginClient(origin)) {
      Assert.Equal(client.SavedUserId, stale.SavedUserId);
      Assert.True(await client.LogoutAsync(None));
      Assert.Null(client.SavedUserId);
      // Logout also clears the saved file, so a client created afterwards finds no session.
      using (var fresh = new LoginClient(origin)) Assert.Null(fresh.SavedUserId);
      // The server has dropped the token, so the stale client's request fails with 401.
      AssertRefused(401, "unauthorized", await Assert.ThrowsAsync<ServiceException>(() => stale.GetAsync("/me?game=deadlock", None)));
    }
  }

  [Fact]
  public async Task OwnerSearchesGrantsAndRevokes() {
    using (var player = await SignIn())
    using (var owner = await SignIn(Owner)) {
      string id = player.SavedUserId;
      var search = new { account_id = id, game = "deadlock" };
      // A non-owner calling an admin route gets 403 admin_only.
      AssertRefused(403, "admin_only", await Assert.ThrowsAsync<ServiceException>(() => player.PostAsync("/admin/search", search, None)));
      // expect checks, in one comparison, the id, the game flag and expiry, and the library flag
      // and expiry of a returned account; Convert.ToInt64 evens out however the numbers were
      // parsed.
      Action<Dictionary<string, object>, bool, long, bool, long> expect = (user, active, end, library, libraryEnd) =>
        Assert.Equal(new object[] { id, active, end, library, libraryEnd }, new object[] { user["account_id"], user["active"],
          Convert.ToInt64(user["expires_at"]), user["library_active"], Convert.ToInt64(user["library_expires"]) });
      expect(await owner.PostAsync("/admin/search", search, None), false, 0, false, 0);
      // end is a day from now and past is a day ago.
      long end = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400, past = end - 2 * 86400;
      // The shapes of the launcher's two grant calls: a number or null, and a numeric string or none.
      expect(await owner.PostAsync("/admin/grant", new { account_id = id, game = "deadlock", scope = "game", expires_at = (long?)end }, None), true, end, false, 0);
      // A library grant with a null expiry turns the library on with expiry 0 and leaves the game
      // grant untouched.
      expect(await owner.PostAsync("/admin/grant", new { account_id = id, game = "deadlock", scope = "library", expires_at = (long?)null }, None), true, end, true, 0);
      // This form sends "id" and a string expiry. A past time leaves the game grant inactive with
      // that expiry recorded, while the library stays on.
      expect(await owner.PostAsync("/admin/grant", new Dictionary<string, string> { { "id", id }, { "game", "deadlock" }, { "scope", "game" },
        { "expires_at", past.ToString() } }, None), false, past, true, 0);
      // Revoking the library scope clears it and leaves the game fields as they were.
      expect(await owner.PostAsync("/admin/revoke", new { id, game = "deadlock", scope = "library" }, None), false, past, false, 0);
      // A fresh search returns the same state, so grants and revokes persist on the server.
      expect(await owner.PostAsync("/admin/search", search, None), false, past, false, 0);
      AssertRefused(404, "unknown_account", await Assert.ThrowsAsync<ServiceException>(
        () => owner.PostAsync("/admin/search", new { account_id = "1000000000", game = "deadlock" }, None)));
    }
  }

  [Fact]
  public async Task PackageNeedsAGrantAndEndsWithTheSession() {
    using (var player = await SignIn())
    using (var owner = await SignIn(Owner)) {
      var session = new LoginClient.PackageSession(player);
      // Before any grant, the manifest is refused with not_member.
      AssertRefused(403, "not_member", await Assert.ThrowsAsync<ServiceException>(() => session.ManifestAsync(None)));
      var zip = new MemoryStream();
      // The archive writes its entries when disposed, so bytes is read only after both using
      // blocks close.
      using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
      using (var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open())) writer.Write("Сайн уу");
      byte[] bytes = zip.ToArray();
      Assert.Equal("deadlock", (await owner.PostFileAsync("/admin/package", "deadlock", bytes, None))["game_id"]);
      // A game grant without expires_at is enough to open the manifest.
      await owner.PostAsync("/admin/grant", new { id = player.SavedUserId, game = "deadlock", scope = "game" }, None);
      var manifest = await session.ManifestAsync(None);
      // The manifest reports the SHA-256 as lowercase hex, plus the byte size of the uploaded zip.
      string sha = string.Concat(SHA256.Create().ComputeHash(bytes).Select(b => b.ToString("x2")));
      Assert.Equal(sha + " " + bytes.Length, manifest["sha256"] + " " + manifest["size"]);
      // PackageAsync takes the expected hash and size and returns exactly the uploaded bytes.
      Assert.Equal(bytes, await session.PackageAsync(sha, bytes.Length, None));
      // EnsureCurrent passes while the player is signed in and throws OperationCanceledException
      // once that client has logged out.
      session.EnsureCurrent();
      await player.LogoutAsync(None);
      Assert.Throws<OperationCanceledException>(() => session.EnsureCurrent());
    }
  }

  [Fact]
  public async Task ProviderPageCompletesThePolledSignIn() {
    // SignInAsync opens this page with Process.Start, which has no browser here; a plain GET plays it.
    using (var client = new LoginClient(origin))
    using (var browser = new HttpClient()) {
      var request = (string)(await client.PostAsync("/auth/start", new { provider = "discord" }, None))["request"];
      // Before the provider page is visited, polling reports pending.
      Assert.Equal("pending", (await client.PostAsync("/auth/poll", new { request }, None))["status"]);
      (await browser.GetAsync(origin + "/auth/discord?request=" + Uri.EscapeDataString(request))).EnsureSuccessStatusCode();
      // After the page visit, the same poll returns the signed-in name and a token.
      var answer = await client.PostAsync("/auth/poll", new { request }, None);
      Assert.Equal("discord-player", answer["name"]);
      Assert.NotNull(answer["token"]);
    }
  }

  /// <summary>
  /// Each flag is checked only when it is not null. The bare host forms are checked only for
  /// locality, an http origin with a port is both local and configured, and an empty or ftp origin
  /// is neither.
  /// </summary>
  [Theory]
  [InlineData("127.0.0.1", true, null)]
  [InlineData("localhost:48761", true, null)]
  [InlineData("::1", true, null)]
  [InlineData("http://127.0.0.1:48761", true, true)]
  [InlineData("https://play.zalronor.mn", false, true)]
  [InlineData("", false, false)]
  [InlineData("ftp://x", false, false)]
  public void TellsLocalAndConfiguredOrigins(string text, bool? local, bool? configured) {
    if (local != null) Assert.Equal(local, LoginClient.IsLocalOrigin(text));
    using (var client = new LoginClient(text)) if (configured != null) Assert.Equal(configured, client.IsConfigured);
  }
}
