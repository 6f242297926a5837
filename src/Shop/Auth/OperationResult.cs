namespace TellaLor.Shop.Auth;

/// <summary>
/// The result of an action another page will show - changing a password, adding a login.
/// </summary>
public sealed class OperationResult
{
    public bool Succeeded { get; private init; }

    public static OperationResult Ok() => new() { Succeeded = true };
    /// <summary>
    /// Succeeded keeps its default of false, so a failure needs only its message.
    /// </summary>
    public static OperationResult Failed(string message) => new() { Message = message };

    public string Message { get; private init; } = "";
}
