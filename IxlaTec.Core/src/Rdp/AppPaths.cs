namespace IxlaTec.Core.Rdp;

public static class AppPaths
{
    /// <summary>This user's application data folder for NortaLor Remote.</summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NortaLor Remote");
}
