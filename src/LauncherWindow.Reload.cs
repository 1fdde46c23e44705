/*
 * Refreshes the profile, passing false, and sends a signed-in user who is still on the payment
 * route to account.
 */
using System;
using System.Windows;

/// <summary>Лаунчерын үндсэн цонх.</summary>
internal partial class LauncherWindow : Window {
  async void LoadAsync() { await RefreshProfileAsync(false); if (profile != null && route == "payment") Navigate("account"); }
  async void ReloadProfile() { await RefreshProfileAsync(false); }
}
