namespace SoltaLor.Services
{
    /// <summary>
    /// Reads the launcher texts from a .resx file placed beside the launcher.
    /// </summary>
    internal static class ExternalResxResourceLoader
    {
        internal static Dictionary<string, string> Load(string resxPath)
        {
            return TranslationService.ParseResx(File.ReadAllText(resxPath));
        }
    }
}
