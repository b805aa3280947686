/*
 * Opens the given path on the fixed site root through the shell's default handler; a failure is
 * only logged.
 */
using Selrivio.Core;

namespace Selrivio;

public static class WebLinks
{
    public static void Open(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://www.selrivio.example{path}") { UseShellExecute = true });
        }
        catch (Exception ex) { AppState.Log("open web failed: " + ex.Message); }
    }
}
