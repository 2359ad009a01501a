/*
 * Holds per-machine host options, stored as indented JSON in settings.json under the shared data
 * root, and turns them into the shared info record. Load falls back to defaults when the file is
 * absent, unreadable or deserializes to null, and logs only read failures. Save overwrites the
 * whole file and lets errors reach the caller.
 */
using System.Text.Json;
using RdpAssist.Shared;

namespace RdpAssist.Client.Infrastructure;

/// <summary>本机设置（ProgramData\RdpAssist\settings.json）。</summary>
public sealed class HostSettings
{
    public int MaxControllers { get; set; } = 1;
    public string? LongPasswordHash { get; set; }
    public bool LongPasswordNoConsent { get; set; } = true;
    public bool DefaultViewOnly { get; set; }
    public bool AllowFileTransfer { get; set; } = true;
    public bool HighFrameRate { get; set; }
    public bool HardwareEncoding { get; set; }
    public bool AutoStart { get; set; }
    public bool StayOnlineWhenLocked { get; set; }

    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    public static HostSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(FilePath)) ?? new HostSettings();
        }
        catch (Exception ex)
        {
            Log.Warn("设置文件无法读取，使用默认值：" + ex.Message);
        }
        return new HostSettings();
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Only the controller limit and the password hash go into the record; the limit is clamped to
    /// 1..5, so 0 becomes 1 and 9 becomes 5.
    /// </summary>
    public HostSettingsInfo ToInfo() => new(Math.Clamp(MaxControllers, 1, 5), LongPasswordHash);

    /// <summary>
    /// Shallow copy; every member is a value type or an immutable string, so editing the copy
    /// leaves the original unchanged.
    /// </summary>
    public HostSettings Clone() => (HostSettings)MemberwiseClone();
}
