using System.Text.Json;

namespace TellaLor.Shop;

/// <summary>The way an invoice was settled.</summary>
public static class SettleTypes
{
    /// <summary>
    /// Case and spelling are part of each value, so any change alters what matches.
    /// </summary>
    public const string Full = "full";
    public const string Split = "split";
    public const string Partial = "partial";
    public const string Emi = "emi";
}

/// <summary>Which side of the books a cut reads: sales or purchases.</summary>
public enum TallyKind { Sales, Purchases }
