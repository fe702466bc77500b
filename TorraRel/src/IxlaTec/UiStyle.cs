/*
 * Holds the fonts and colors shared by the forms so they look alike; each is a static field
 * created once and reused for the life of the process.
 */
namespace IxlaTec;

static class UiStyle
{
    public static readonly Font BaseFont = new("Segoe UI", 9.5f);
    public static readonly Font TitleFont = new("Segoe UI Semibold", 14f);
    public static readonly Font BoldFont = new("Segoe UI Semibold", 9.5f);
    public static readonly Font MonoFont = new("Consolas", 9.5f);

    public static readonly Color Brand = Color.FromArgb(0, 92, 175);
    public static readonly Color Ok = Color.FromArgb(16, 124, 16);
    public static readonly Color Warn = Color.FromArgb(157, 93, 0);
    public static readonly Color Bad = Color.FromArgb(196, 43, 28);
    public static readonly Color Muted = Color.FromArgb(96, 96, 96);
}
