/*
 * Keeps parked purchases as a JSON list in one file: the constructor loads it into All, and each
 * Save or Delete edits that in-memory list and then rewrites the whole file. A missing, unreadable
 * or null file reads as an empty list instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace TellaLor.Shop;

/// <summary>
/// Parked purchases — a shopping list the cashier puts aside mid-POS and resumes
/// later.
/// </summary>
public sealed class PurchaseDrafts
{
    private readonly string _path;
    public PurchaseDrafts(string? path = null)
    {
        _path = path ?? TellaLor.Data.PortablePaths.DraftsPath;
        All = Read();
    }

    public List<PurchaseDraft> All { get; private set; }

    private List<PurchaseDraft> Read()
    {
        try
        {
            if (!File.Exists(_path))
                return new List<PurchaseDraft>();
            return JsonSerializer.Deserialize<List<PurchaseDraft>>(File.ReadAllText(_path), Json)
                ?? new List<PurchaseDraft>();
        }
        catch
        {
            return new List<PurchaseDraft>();
        }
    }

    private bool Write()
    {
        try
        {
            TellaLor.Data.AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(All, Json));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool Save(PurchaseDraft draft)
    {
        // A matching Id replaces that draft where it sits; a new Id goes to the front, so the
        // newest drafts come first.
        var i = All.FindIndex(d => d.Id == draft.Id);
        if (i >= 0) All[i] = draft;
        else All.Insert(0, draft);
        // All is already changed even when this returns false.
        return Write();
    }

    public void Delete(string id)
    {
        All.RemoveAll(d => d.Id == id);
        // The write result is dropped, so a failed write goes unreported.
        Write();
    }

    public static string NextId() => "D" + DateTimeOffset.Now.ToUnixTimeMilliseconds();

    /// <summary>
    /// Null properties are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
