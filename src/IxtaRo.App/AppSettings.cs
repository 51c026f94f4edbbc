using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxtaRo.App;

/// <summary>The user's settings, kept as JSON under AppData/IxtaRo.</summary>
public sealed class AppSettings
{
    /// <summary>The most recent files kept for the start screen.</summary>
    public const int MaxRecentFiles = 10;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>AppData/IxtaRo; the configuration folder is created when it does not exist yet.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "IxtaRo");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? Email { get; set; }

    public bool OnboardingComplete { get; set; }

    public bool CrashReportsEnabled { get; set; } = true;

    public string? InstallId { get; set; }

    public string? LicenceKey { get; set; }

    public uint AccentColorArgb { get; set; } = 0xFF21C9D0u;

    /// <summary>Typed signatures as "text|font".</summary>
    public List<string> SavedSignatures { get; set; } = [];

    /// <summary>Paths of recently opened files, newest first.</summary>
    public List<string> RecentFiles { get; set; } = [];

    [JsonIgnore]
    public string FullName => string.Join(' ', new[] { FirstName, LastName }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>The saved settings, or defaults when there are none or they cannot be read.</summary>
    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings() : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Puts the path first in the recent files, once.</summary>
    public void AddRecentFile(string path)
    {
        RecentFiles.RemoveAll(existing => string.Equals(existing, path, StringComparison.Ordinal));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecentFiles)
        {
            RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
        }
    }
}
