using IniParser;
using IniParser.Model;
using System.Security.Principal;
using System.IO.Pipes;
using Microsoft.Win32;

namespace SoltaLor.Services;

/// <summary>
/// Storage for the language INI file; Write returns whether saving succeeded.
/// </summary>
internal interface ILanguageSettingsStore
{
    bool Exists(string filePath);

    IniData Read(string filePath);

    bool Write(string filePath, IniData data);
}
