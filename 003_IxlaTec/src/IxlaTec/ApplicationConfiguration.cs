namespace IxlaTec;

/// <summary>What the .NET Windows Forms template generates; written here for .NET Framework.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
