namespace TellaLor.Cloud;

/// <summary>A product master as it lives on the head.</summary>
public sealed record ModelRow(
    Guid Id, string Name, string Brand, string Model, string Variant, string Category,
    string? Hsn, double? TaxRate, string Tracking, int? Warranty, string Unit);
