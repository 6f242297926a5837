using TellaLor.Data;

namespace TellaLor.Tests;

/// <summary>Switching to another shop's books folder (job 3), on a portable copy in a temp folder.</summary>
public class ShopFolderTests : IDisposable
{
    readonly string _program = Directory.CreateTempSubdirectory("program-").FullName;

    public ShopFolderTests()
    {
        // A portable copy keeps shops.json in a Data folder beside the program.
        File.WriteAllText(Path.Combine(_program, PortablePaths.MarkerName), "");
        PortablePaths.ProgramFolderOverride = _program;
    }

    public void Dispose()
    {
        PortablePaths.ProgramFolderOverride = null;
        Directory.Delete(_program, true);
    }

    [Fact]
    public void An_opened_folder_is_remembered_as_the_current_shop_and_a_folder_of_other_files_no_shop_uses_is_refused()
    {
        var first = Directory.CreateDirectory(Path.Combine(_program, "Shops", "Main road")).FullName;
        var second = Path.Combine(_program, "Shops", "Bus stand");

        Assert.Equal(PortablePaths.RootFolder, KnownShops.Current);
        KnownShops.Remember(first);
        KnownShops.Remember(second);
        Directory.CreateDirectory(second);
        KnownShops.Remember(first + Path.DirectorySeparatorChar);

        Assert.Equal(["Main road", "Bus stand"], KnownShops.All.Select(s => s.Name));
        Assert.True(KnownShops.SameFolder(first, KnownShops.Current));

        Assert.Null(KnownShops.WhyNot(second));
        Assert.Null(KnownShops.WhyNot(Path.Combine(_program, "Shops", "New")));
        // A remembered shop's folder holds its own files; a folder of other files that no shop uses is refused.
        File.WriteAllText(Path.Combine(second, "notes.txt"), "");
        Assert.Null(KnownShops.WhyNot(second));
        var other = Directory.CreateDirectory(Path.Combine(_program, "Other")).FullName;
        File.WriteAllText(Path.Combine(other, "notes.txt"), "");
        Assert.StartsWith("That folder already has other files in it.", KnownShops.WhyNot(other));
    }
}
