using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TellaLor.Data;

/// <summary>
/// Where the books live and who is using them.
/// <para>
/// A fixed install keeps its books under the local application data folder.
/// A portable copy - recognised by the <see cref="MarkerName"/> file next to
/// the app - keeps them in a Data folder beside the program instead.
/// </para>
/// <para>
/// On a portable copy the activation token is kept per machine and account,
/// so copying the folder to somebody else does not copy a binding that was
/// never theirs.
/// </para>
/// </summary>
public static class PortablePaths
{
    /// <summary>A file with this exact name, beside the executable, makes
    /// the copy portable.</summary>
    public const string MarkerName = "portable.marker";

    /// <summary>The folder a fixed install keeps its books in, under the
    /// local application data folder.</summary>
    public const string FolderName = "SolneTix";

    /// <summary>
    /// The folder chosen for the books, or null until one has been chosen.
    /// </summary>
    private static string? _booksFolder;

    /// <summary>The shop's database file name.</summary>
    public const string DatabaseName = "electronics.sqlite";

    /// <summary>Lets a test pretend the program is somewhere else.
    /// Production sets nothing.</summary>
    internal static string? ProgramFolderOverride { get; set; }

    /// <summary>The folder the app shipped in.</summary>
    public static string ProgramFolder => ProgramFolderOverride ?? AppContext.BaseDirectory;

    /// <summary>True when the marker file is beside the executable.</summary>
    public static bool IsPortable => File.Exists(Path.Combine(ProgramFolder, MarkerName));

    /// <summary>
    /// Where this copy's books live and where its switcher remembers other
    /// shops: a Data folder beside a portable copy, the local application
    /// data folder otherwise.
    /// </summary>
    public static string RootFolder => IsPortable
        ? Path.Combine(ProgramFolder, "Data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);

    /// <summary>Which shops this copy of the app knows about, and which one
    /// it is keeping open.</summary>
    public static string ShopsIndexPath => Path.Combine(RootFolder, "shops.json");

    /// <summary>Where a brand-new shop's books go when somebody has not
    /// chosen a folder for them.</summary>
    public static string NewShopsFolder => Path.Combine(RootFolder, "Shops");

    /// <summary>The folder the selected shop's books are in, or
    /// <see cref="RootFolder"/> until one has been chosen.</summary>
    public static string BooksFolder => _booksFolder ?? RootFolder;

    /// <summary>Point everything below at another folder.</summary>
    internal static void UseBooks(string folder) => _booksFolder = folder;

    /// <summary>
    /// The shop's database, inside the books folder.
    /// </summary>
    public static string DatabasePath => Path.Combine(BooksFolder, DatabaseName);

    /// <summary>
    /// The purchase form's drafts, kept out of the database.
    /// </summary>
    public static string DraftsPath => Path.Combine(BooksFolder, "purchase-drafts.json");

    /// <summary>
    /// Where the token lives. Beside the database; on a portable copy under
    /// <c>activation\</c>, named for this machine and account.
    /// </summary>
    public static string TokenPath => IsPortable
        ? Path.Combine(BooksFolder, "activation", MachineKey(WhoAmI) + ".bin")
        : Path.Combine(BooksFolder, "activation.bin");

    /// <summary>Machine, domain and account together, because each alone
    /// can be the same for two different people.</summary>
    internal static string WhoAmI => string.Join("/",
        Environment.MachineName, Environment.UserDomainName, Environment.UserName);

    /// <summary>
    /// The first 8 bytes of the SHA-256, as 16 lowercase hex characters; the same machine, domain
    /// and account always give the same key.
    /// </summary>
    internal static string MachineKey(string who) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(who)), 0, 8).ToLowerInvariant();
}
