/*
 * Works out a display version once, when the type loads: the informational version with any '+'
 * suffix cut off, or else the assembly version's first three parts.
 */
using System.Reflection;

namespace IxtaRo.App.Diagnostics;

public static class AppVersion
{
    static string Read()
    {
        var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(info))
            return Assembly.GetExecutingAssembly().GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
        // For "1.4.2+abc" the '+' is at index 5, giving "1.4.2"; a '+' at index 0 keeps the whole
        // text.
        var plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }
    public static string Display { get; } = Read();
}
