/*
 * Installs and removes the Mongolian translation for Deadlock, the only game this installer
 * handles. ActionAsync checks the chosen folder and runs ApplyAuthorized on a worker thread. It
 * then turns each ServiceException status, and any other failure, into a notice, a login redirect
 * or an offer to open Steam anyway. ApplyAuthorized fetches the manifest and takes the package
 * from the per-user cache or the server. It checks the package's length and fingerprint, applies
 * it, records the session scope as owner and caches bytes it has just downloaded. The gameBusy
 * flag keeps an install and a removal from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

/// <summary>Тоглоомын сан дахь монгол орчуулгыг суулгах, устгах.</summary>
internal partial class LauncherWindow {
  async void ActionAsync() {
    // The flag is set only after the folder checks pass, so an early return leaves it clear.
    if (gameBusy) return;
    if (CurrentGame.Id != "deadlock") { Notice("Энэ тоглоомын суулгагч хараахан бэлэн болоогүй байна."); return; }
    string root = FindDeadlock();
    if (!Mod.IsDeadlock(root)) { Navigate("settings"); Notice("Deadlock-ийн хавтсаа сонгоно уу."); return; }
    gameBusy = true;
    bool membershipChanged = false;
    Notice("Орчуулгыг шалгаж байна…");
    try {
      await Task.Run(() => ApplyAuthorized(client, root, lifetime.Token));
      serverOffline = false;
      Notice("Орчуулга бэлэн боллоо.");
      OpenSteam();
    } catch (ServiceException exception) when (exception.Status == 403 && exception.Error == "not_member") {
      membershipChanged = true;
      Notice("Эрх идэвхгүй байна. Төлбөрийн мэдээллээ шалгана уу.");
    } catch (ServiceException exception) when (exception.Status == 401) {
      profile = null; Navigate("login");
      Notice("Дахин нэвтэрнэ үү.");
    } catch (ServiceException exception) when (exception.Status == 429) {
      Notice("Таталтын хязгаарт хүрсэн байна. Дараа дахин оролдоно уу.");
    } catch (ServiceException exception) {
      // Status 0 or any 5xx status marks the server offline. Other statuses, such as 404, still
      // offer to launch the game but clear the flag.
      serverOffline = exception.Status == 0 || exception.Status >= 500;
      if (MessageBox.Show(this, "Сервертэй холбогдож чадсангүй. Тоглоомыг одоо байгаагаар нь нээх үү?",
        "ZalroNor", MessageBoxButton.YesNo) == MessageBoxResult.Yes) OpenSteam();
    } catch (OperationCanceledException) {
    } catch (InvalidOperationException exception) {
      Notice(exception.Message);
    } catch (Exception) {
      Notice("Орчуулгыг суулгаж чадсангүй. Багц болон хавтсаа шалгана уу.");
    } finally {
      gameBusy = false;
      if (route == "library") Navigate("library");
    }
    // This runs after finally has cleared gameBusy, and only when the server denied membership.
    if (membershipChanged) await RefreshProfileAsync(false);
  }

  static async Task ApplyAuthorized(LoginClient client, string root,
      CancellationToken ct) {
    Ready(root);
    var session = new LoginClient.PackageSession(client);
    try {
      var item = await session.ManifestAsync(ct);
      string sha = Field(item, "sha256");
      long size = Number(item, "size");
      // The hash must be 64 lowercase hex characters and equal the manifest version. The size must
      // be 1 to 26214400 bytes (25 MiB), which also makes the int cast at download safe.
      if (!Regex.IsMatch(sha, "\\A[a-f0-9]{64}\\z") || sha != Field(item, "version")
          || size < 1 || size > 26214400)
          throw new InvalidDataException();
      var cached = Cached(session.Scope, size, sha);
      bool downloaded = cached == null;
      if (downloaded) cached = await session.PackageAsync(sha, (int)size, ct);
      // Cached and downloaded bytes are checked alike. A mismatch throws InvalidDataException,
      // which ActionAsync reports with its generic install-failure notice.
      if (cached.Length != size || Fingerprint(cached) != sha)
          throw new InvalidDataException();
      var mod = new Mod(root, new MemoryStream(cached, false));
      ct.ThrowIfCancellationRequested();
      session.EnsureCurrent();
      Ready(root);
      var results = mod.Apply();
      // The first two results must both succeed. This message reaches the user through
      // ActionAsync.
      if (results.Count < 2 || !results[0].Ok || !results[1].Ok)
          throw new InvalidOperationException(
            "Тоглоомын хувилбар эсвэл бичих эрхээ шалгана уу.");
      // Ажиллуулж чадсан шинэ багцыг л энэ төхөөрөмжөд хадгална.
      ReplaceSafe(Path.Combine(root, "mongolian-mod-backup", "teldanex-owner.txt"),
          Encoding.ASCII.GetBytes(session.Scope));
      if (downloaded)
        try {
          // Only fresh downloads are cached, encrypted for the current Windows user with the scope
          // as entropy. Write failures are ignored because the translation is already applied.
          ReplaceSafe(PackCache(session.Scope), ProtectedData.Protect(cached,
              Encoding.ASCII.GetBytes(session.Scope), DataProtectionScope.CurrentUser));
        } catch (CryptographicException) {
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {}
    } catch (ServiceException exception) when (
        exception.Status == 403 && exception.Error == "not_member") {
      // The scope is passed to RemoveIfOwned before the exception is rethrown, so ActionAsync
      // still sees not_member and refreshes the profile.
      session.EnsureCurrent();
      RemoveIfOwned(root, session.Scope);
      throw;
    }
  }

  async void Remove() {
    if (gameBusy || MessageBox.Show(this, "Deadlock-оос монгол орчуулгыг устгах уу?",
      "ZalroNor", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
    gameBusy = true;
    try {
      string root = FindDeadlock();
      await Task.Run(() => {
        // The owner marker is deleted only after Remove returns without throwing.
        Ready(root); new Mod(root, null).Remove();
        File.Delete(Path.Combine(root, "mongolian-mod-backup", "teldanex-owner.txt"));
      });
      Notice("Орчуулгыг устгалаа.");
    } catch (InvalidOperationException exception) { Notice(exception.Message); }
    catch (Exception) { Notice("Орчуулгыг устгаж чадсангүй."); } finally { gameBusy = false; }
  }
}
