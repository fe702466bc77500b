namespace IxlaTec;

/// <summary>Sets up Windows Forms before the first window opens: visual styles, and GDI+ text by default.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
