namespace DropFlip;

/// <summary>
/// The WinForms start-up settings the .NET SDK generates for a program; net48 has no generator, so
/// DropFlip holds its own, as CalvaTo does.
/// </summary>
internal static class ApplicationConfiguration { public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetHighDpiMode(HighDpiMode.SystemAware); } }
