/*
 * Holds a fixed list of Indian states and union territories with their two-character GST codes,
 * and looks one up. Find tries the code first, then the name, so a matching code wins even when
 * the name disagrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TellaLor.Shop.Models;

/// <summary>
/// Indian state with its GST two-digit code.
/// </summary>
public sealed record IndianState(string Name, string Code)
{
    /// <summary>
    /// Shows the name followed by the code in parentheses, e.g. "Goa (30)".
    /// </summary>
    public string Label => $"{Name} ({Code})";
}

/// <summary>
/// Indian states and union territories with GST codes.
/// </summary>
public static class States
{
    public static readonly IReadOnlyList<IndianState> All = new[]
    {
        new IndianState("West Bengal", "19"),
        new IndianState("Jharkhand", "20"),
        new IndianState("Bihar", "10"),
        new IndianState("Odisha", "21"),
        new IndianState("Andhra Pradesh", "37"),
        new IndianState("Arunachal Pradesh", "12"),
        new IndianState("Assam", "18"),
        new IndianState("Chhattisgarh", "22"),
        new IndianState("Delhi", "07"),
        new IndianState("Goa", "30"),
        new IndianState("Gujarat", "24"),
        new IndianState("Haryana", "06"),
        new IndianState("Himachal Pradesh", "02"),
        new IndianState("Jammu and Kashmir", "01"),
        new IndianState("Karnataka", "29"),
        new IndianState("Kerala", "32"),
        new IndianState("Madhya Pradesh", "23"),
        new IndianState("Maharashtra", "27"),
        new IndianState("Manipur", "14"),
        new IndianState("Meghalaya", "17"),
        new IndianState("Mizoram", "15"),
        new IndianState("Nagaland", "13"),
        new IndianState("Punjab", "03"),
        new IndianState("Rajasthan", "08"),
        new IndianState("Sikkim", "11"),
        new IndianState("Tamil Nadu", "33"),
        new IndianState("Telangana", "36"),
        new IndianState("Tripura", "16"),
        new IndianState("Uttar Pradesh", "09"),
        new IndianState("Uttarakhand", "05"),
    };

    /// <summary>
    /// Either argument may be null or blank. If both are, or neither matches, the result is null.
    /// </summary>
    public static IndianState? Find(string? name, string? code)
    {
        if (!string.IsNullOrWhiteSpace(code))
        {
            // The code must match exactly after trimming, so "7" does not find "07".
            var byCode = All.FirstOrDefault(s => s.Code == code.Trim());
            if (byCode is not null)
            {
                return byCode;
            }
        }

        // This is also reached when a code was given but matched nothing. For example, Find("
        // kerala ", "99") passes over the unknown code and returns Kerala by a case-insensitive
        // name match.
        if (!string.IsNullOrWhiteSpace(name))
        {
            return All.FirstOrDefault(s =>
                string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }
}
