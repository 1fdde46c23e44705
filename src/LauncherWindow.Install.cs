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
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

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
          || size < 1 || size > OwnerScreen.PackageLimit)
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
      ReplaceSafe(OwnerMarker(root),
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
        File.Delete(OwnerMarker(root));
      });
      Notice("Орчуулгыг устгалаа.");
    } catch (InvalidOperationException exception) { Notice(exception.Message); }
    catch (Exception) { Notice("Орчуулгыг устгаж чадсангүй."); } finally { gameBusy = false; }
  }
  static string GameFolderFile { get { return Path.Combine(AppDir, "deadlock.txt"); } }

  /// <summary>
  /// The folder chosen on the settings page while it still holds the game, else Steam's own
  /// library folder when the game is there, else null.
  /// </summary>
  static string FindDeadlock() {
    try {
      string saved = File.Exists(GameFolderFile) ? File.ReadAllText(GameFolderFile).Trim() : "";
      if (Mod.IsDeadlock(saved)) return saved;
    } catch (IOException) {
    } catch (UnauthorizedAccessException) {}
    string steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
    if (string.IsNullOrEmpty(steam)) return null;
    string root = Path.Combine(steam, "steamapps", "common", "Deadlock");
    return Mod.IsDeadlock(root) ? root : null;
  }

  /// <summary>Throws a message for the player when the folder cannot be changed now.</summary>
  static void Ready(string root) {
    if (!Mod.IsDeadlock(root))
      throw new InvalidOperationException("Deadlock-ийн хавтас олдсонгүй. Тохиргооноос хавтсаа сонгоно уу.");
    if (Process.GetProcessesByName("deadlock").Length > 0)
      throw new InvalidOperationException("Deadlock ажиллаж байна. Тоглоомоо хаагаад дахин оролдоно уу.");
  }

  static string Fingerprint(byte[] bytes) {
    using (SHA256 sha = SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }

  static string PackCache(string scope) { return Path.Combine(AppDir, "package-" + scope + ".bin"); }

  /// <summary>The file in the game's backup folder that names the account the installed translation belongs to.</summary>
  static string OwnerMarker(string root) { return Path.Combine(root, "mongolian-mod-backup", "teldanex-owner.txt"); }

  /// <summary>
  /// The scope's cached package when it is readable and still has the manifest's size and
  /// fingerprint; null otherwise.
  /// </summary>
  static byte[] Cached(string scope, long size, string sha) {
    try {
      byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(PackCache(scope)),
          Encoding.ASCII.GetBytes(scope), DataProtectionScope.CurrentUser);
      return bytes.Length == size && Fingerprint(bytes) == sha ? bytes : null;
    } catch (IOException) {
      return null;
    } catch (UnauthorizedAccessException) {
      return null;
    } catch (CryptographicException) {
      return null;
    }
  }

  /// <summary>Removes the translation when the owner marker names this scope.</summary>
  static void RemoveIfOwned(string root, string scope) {
    string marker = OwnerMarker(root);
    if (!File.Exists(marker) || File.ReadAllText(marker, Encoding.ASCII) != scope) return;
    new Mod(root, null).Remove();
    File.Delete(marker);
  }

  /// <summary>Writes beside the file first, so a failed write leaves the old file whole.</summary>
  static void ReplaceSafe(string path, byte[] bytes) {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    string temporary = path + ".tmp";
    File.WriteAllBytes(temporary, bytes);
    if (File.Exists(path)) File.Replace(temporary, path, null);
    else File.Move(temporary, path);
  }

  void OpenSteam() {
    try {
      using (Process.Start("steam://rungameid/1422450")) {}
    } catch (Win32Exception) {
      Notice("Steam-ийг нээж чадсангүй.");
    }
  }

  static bool HasInstalledTranslation() {
    string root = FindDeadlock();
    return root != null && File.Exists(OwnerMarker(root));
  }
}
