using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Performance", "CA1859",
    Justification = "UI code. Holding concrete WinForms types is what the code is about.")]
