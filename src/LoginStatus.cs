/// <summary>
/// Eight login states, numbered 0 to 7 in declared order.
/// </summary>
internal enum LoginStatus {
  SignedIn,
  SignedOut,
  Pending,
  Unavailable,
  Cancelled,
  NotConfigured,
  StorageError,
  Rejected,
}
