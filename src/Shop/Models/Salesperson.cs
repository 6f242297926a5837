/*
 * Two lookup records, a salesperson and a finance company, each with a string Id and a Name.
 */
namespace TellaLor.Shop.Models;

public sealed class Salesperson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class FinanceCompany
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Mdr { get; set; }       // percent (%)
    /// <summary>
    /// SettleDays is 3 unless the JSON sets it.
    /// </summary>
    public int SettleDays { get; set; } = 3;
    public List<int> Tenures { get; set; } = [];
    public string Logo { get; set; } = "";   // data URL (printed)
}
