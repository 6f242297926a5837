using System.IO;
using System.Text;

namespace TellaLor.Data;

/// <summary>
/// A file that survives being written on a computer that can stop writing
/// at any moment: half a rewritten JSON file does not parse, so a reader
/// must only ever see the old copy or the new one.
/// </summary>
internal static class AtomicFile
{
    /// <summary>Write beside, flush to the disk, then move over. A stop
    /// before the move leaves the previous copy intact, one after it leaves
    /// this one.</summary>
    public static void WriteAllText(string path, string contents, Encoding? encoding = null)
    {
        var folder = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(folder);
        // Beside the target on the same volume, so the move is a rename and not a copy.
        var sideways = Path.Combine(folder, Path.GetFileName(path) + ".writing");
        try
        {
            using (var stream = new FileStream(sideways, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // No BOM unless the caller asks for one.
                using (var writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(false),
                    bufferSize: 4096, leaveOpen: true))
                    writer.Write(contents);
                // Commit the data to the disk before the move makes it the file.
                stream.Flush(flushToDisk: true);
            }
        }
        catch
        {
            // A half-written sideways file would otherwise be left next to
            // the real one.
            try { File.Delete(sideways); }
            catch (IOException) { }
            // The caller still sees the failure; only the temporary file is cleared.
            throw;
        }
        // The move is only reached when the write and the flush both succeeded.
        File.Move(sideways, path, overwrite: true);
    }
}
