namespace Teste2;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
#pragma warning disable WFO5001
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
