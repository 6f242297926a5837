using System.Diagnostics;

namespace TellaLor.Shop.UI;

/// <summary>Opens a web address with whatever this computer opens such addresses with.</summary>
public static class Urls
{
    /// <summary>Hands <paramref name="url"/> to the system's own handler; <c>false</c> if that could not be done.</summary>
    public static bool Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
