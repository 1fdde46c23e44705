/*
 * Carries login outcomes and server HTTP errors. ServiceException exposes the status code and
 * error string that ActionAsync branches on.
 */
using System;
using System.Collections.Generic;

/// <summary>Лаунчерын нэвтрэх үйлчлүүлэгчийн үр дүн.</summary>
internal sealed class LoginResult {
  internal LoginResult(LoginStatus status, string user = null,
      string error = null, Dictionary<string, object> profile = null) {
    // A null error becomes an empty string, so Error is never null.
    Status = status; UserId = user; Error = error ?? ""; Profile = profile;
  }
  public LoginStatus Status { get; private set; }
  public string UserId { get; private set; }
  public string Error { get; private set; }
  public Dictionary<string, object> Profile { get; private set; }
}

/// <summary>Серверээс ирсэн HTTP алдаа.</summary>
internal sealed class ServiceException : Exception {
  /// <summary>
  /// The error string doubles as the exception message.
  /// </summary>
  internal ServiceException(int status, string error) : base(error) {
    Status = status; Error = error;
  }
  public int Status { get; private set; }
  public string Error { get; private set; }
}
