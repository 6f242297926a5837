namespace TellaLor.Shop.Auth;

/// <summary>A machine's answer regarding its line.</summary>
public enum OwnerCheck { NoLine, Confirmed, Refused }
