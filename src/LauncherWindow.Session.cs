/*
 * Handles the launcher window's sign-in, sign-out and profile refresh, and the owner screen's
 * grant, revoke and package upload requests. Sign-in, heartbeat ticks, game selection, window load
 * and opening the account all lead into RefreshProfileAsync. Each refresh takes a new fetchVersion
 * and ignores its response or error once that number has moved on. The shared refreshing count,
 * gameBusy and authWork keep heartbeat refreshes from overlapping other work, and every request
 * observes the lifetime token.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

internal partial class LauncherWindow : Window {
  /// <summary>
  /// Read-only record of a group, question and answer, set once in the constructor.
  /// </summary>
  private class HelpEntry {
    public readonly string Group, Question, Answer;
    public HelpEntry(string group, string question, string answer) {
      Group = group; Question = question; Answer = answer;
    }
  }

  private sealed partial class OwnerScreen {
    /// <summary>
    /// A null end is sent as a null expires_at. A failed post throws before the account view or the
    /// message is updated.
    /// </summary>
    private async Task Grant(string id, long? end) {
      var user = await owner.client.PostAsync("/admin/grant", new {
        account_id = id, game = game.Id, scope = Scope, expires_at = end,
      }, CancellationToken.None);
      ShowAccount(user, id);
      Message("Эрхийг шинэчиллээ.", false);
    }

    private async Task Revoke(string id) {
      var user = await owner.client.PostAsync("/admin/revoke", new {
        account_id = id, game = game.Id, scope = Scope,
      }, CancellationToken.None);
      ShowAccount(user, id);
      Message("Эрхийг цуцаллаа.", false);
    }

    private async Task Upload(string file) {
      // Reading and checking run on the thread pool so the window stays responsive. An exception
      // from either passes through the await, and the upload is then never sent.
      byte[] body = await Task.Run<byte[]>(delegate {
        var data = ReadPackage(file);
        if (game.Id == "deadlock") Mod.ValidatePackage(data);
        return data;
      });
      // The game id is escaped because it is placed in the query string.
      await owner.client.UploadAsync(
        "/admin/upload?game=" + Uri.EscapeDataString(game.Id), body,
        CancellationToken.None);
      Message(game.Title + " тоглоомын шинэ багцыг байршууллаа.", false);
    }
  }

  private async void HeartbeatTick(object sender, EventArgs e) {
    // A tick is skipped while a refresh, a game action or a sign-in is running, so background
    // refreshes never overlap them.
    if (refreshing > 0 || gameBusy || authWork != null)
      return;
    await RefreshProfileAsync(true);
  }

  private async Task RefreshProfileAsync(bool background) {
    if (!client.IsConfigured
         || client.SavedUserId == null
         || lifetime.IsCancellationRequested)
      return;
    // Only background refreshes are skipped on the login and setup screens; foreground ones still
    // run there.
    if (background && (route == "login" || route == "setup"))
      return;
    // If a later refresh, SignIn or SignOut increments fetchVersion during the await, this call's
    // result and errors are ignored. For example, a call holding 7 that finishes after
    // fetchVersion became 8 does nothing.
    int version = ++fetchVersion;
    refreshing++;
    try {
      try {
        Dictionary<string, object> user = await client.GetAsync(
          "/me?game=" + AccessGameId, lifetime.Token);
        // The route is checked again because it may have changed to login or setup while the
        // request was pending.
        if (version == fetchVersion &&
            Field(user, "account_id") == client.SavedUserId &&
            (!background ||
             route != "login" && route != "setup"))
          SetProfile(user, background);
      } catch (ServiceException ex) {
        if (version != fetchVersion ||
            lifetime.IsCancellationRequested)
          return;
        // A 401 clears the profile. A background refresh then only updates the status view, while
        // a foreground one sends the user to the login screen.
        if (ex.Status == 401) {
          profile = null;
          serverOffline = false;
          AuthState = "idle";
          if (background)
            UpdateStatusView(true);
          else {
            Navigate("login");
            Notice(
              "Дахин нэвтэрнэ үү.");
          }
        } else {
          // A status of 0 or 5xx sets serverOffline and updates the view only on the first failure
          // in a row. Other codes, such as 404, only produce the notice on foreground calls.
          if (!serverOffline &&
              (ex.Status == 0 ||
               ex.Status >= 500)) {
            serverOffline = true;
            UpdateStatusView(false);
          }
          if (!background)
            Notice(
              "Сервертэй холбогдож чадсангүй. " +
              "Түр хүлээгээд дахин оролдоно уу.");
        }
      } catch (OperationCanceledException) {}
    } finally {
      // Counted down in finally so that later heartbeat ticks are not blocked forever, while a
      // newer refresh still pending keeps them back.
      refreshing--;
    }
  }

  private async void OnLoaded(object sender, RoutedEventArgs e) {
    // While drawing is set, the method returns before the heartbeat starts.
    if (drawing)
      return;
    heartbeat.Start();
    if (client.SavedUserId == null)
      return;
    await RefreshProfileAsync(false);
  }

  private async void SelectGame(GameEntry game) {
    if (gameBusy)
      return;
    selectedGame = game;
    selectedSample = 0;
    bannerIndex = 0;
    Navigate("library");
    if (profile == null)
      return;
    await RefreshProfileAsync(false);
  }

  private async void SignIn(string provider, string username,
                            string password, bool register) {
    if (authWork != null)
      return;
    if (!client.IsConfigured) {
      Navigate("setup");
      return;
    }
    // Makes any refresh still in flight stale, so it cannot overwrite the state set here.
    fetchVersion++;
    AuthState = provider.Length > 0
      ? "waiting" : "local-waiting";
    AuthMessage = "";
    // The linked source is cancelled whenever lifetime is. authWork exposes it so that repeat
    // sign-ins and heartbeat ticks back off.
    using (var work = CancellationTokenSource.CreateLinkedTokenSource(
             lifetime.Token)) {
      authWork = work;
      Navigate("login");
      LoginResult result;
      try {
        if (provider.Length > 0)
          result = await client.SignInAsync(provider, work.Token);
        else
          result = await client.PasswordAsync(username,
            password, register, work.Token);
      } catch (Exception) {
        // Any exception, including cancellation, becomes Unavailable, which also sets
        // serverOffline below.
        result = new LoginResult(
          LoginStatus.Unavailable, null, null, null);
      } finally {
        authWork = null;
      }
      if (lifetime.IsCancellationRequested)
        return;
      AuthState = "idle";
      serverOffline = result.Status ==
        LoginStatus.Unavailable;
      if (result.Status == LoginStatus.SignedIn) {
        registering = false;
        lastUsername = "";
        // The sign-in profile is used directly only when it is for AccessGameId; otherwise a
        // foreground refresh fetches it.
        if (AccessGameId == Field(result.Profile, "game"))
          SetProfile(result.Profile, false);
        else
          await RefreshProfileAsync(false);
        return;
      }
      // Errors are shown only if the user is still on the login screen.
      if (route != "login")
        return;
      if (result.Status != LoginStatus.Cancelled) {
        AuthState = "error";
        switch (result.Error) {
          case "username_taken":
            AuthMessage =
              "Энэ нэр бүртгэлтэй байна. " +
              "Өөр нэр сонгоно уу.";
            break;
          case "invalid_username":
            AuthMessage =
              "Хэрэглэгчийн нэрээ шалгана уу.";
            break;
          case "invalid_password":
            AuthMessage =
              "Нууц үг 12–128 тэмдэгт байна.";
            break;
          case "invalid_credentials":
            AuthMessage =
              "Хэрэглэгчийн нэр эсвэл " +
              "нууц үг буруу байна.";
            break;
          case "too_many_attempts":
            AuthMessage =
              "Олон удаа оролдсон байна. " +
              "10 минутын дараа дахин оролдоно уу.";
            break;
          default:
            // Error codes not listed fall back to a storage message or a connection message,
            // depending on Status.
            AuthMessage = result.Status ==
              LoginStatus.StorageError ?
              "Нэвтрэлтийг энэ компьютерт " +
              "хадгалж чадсангүй."
              : "Нэвтэрч чадсангүй. Холболтоо " +
                "шалгаад дахин оролдоно уу.";
            break;
        }
      }
      Navigate("login");
    }
  }

  private async void SignOut() {
    // Local state is cleared and stale refreshes are discarded before the server call, so the
    // window shows the user as signed out even if logout fails.
    fetchVersion++;
    profile = null;
    serverOffline = false;
    AuthState = "idle";
    Navigate("library");
    try {
      bool exit = await client.LogoutAsync(lifetime.Token);
      if (!exit)
        Notice(
          "Энэ төхөөрөмжөөс гарлаа. " +
          "Серверийн хариу ирсэнгүй.");
    } catch (Exception) {
      Notice(
        "Хадгалсан нэвтрэлтийг устгаж чадсангүй.");
    }
  }

  private async void OpenAccount() {
    if (client.SavedUserId == null) {
      Navigate("login");
      return;
    }
    await RefreshProfileAsync(false);
  }
}
