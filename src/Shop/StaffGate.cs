/*
 * Turns a staff login into yes/no answers by passing a fixed permission name to
 * Models.Permissions.Has, and builds the refusal sentence that names the login.
 */
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// Permission checks for a staff login, callable from any page.
/// </summary>
public static class StaffGate
{
    public static bool MayExport(ShopUser? user) => Models.Permissions.Has(user, "export");
    public static bool MayImport(ShopUser? user) => Models.Permissions.Has(user, "import");

    /// <summary>
    /// Selling below the minimum price is checked under the "sale.price" permission name.
    /// </summary>
    public static bool MaySellBelowMinimum(ShopUser? user) => Models.Permissions.Has(user, "sale.price");

    /// <summary>
    /// A null user becomes "This login".
    /// </summary>
    public static string Refusal(ShopUser? user, string what) =>
        (user?.Name ?? "This login") + " is not allowed to " + what + ". The shop owner can change that on the staff screen in Settings.";
}
