using System.Text.Json;
using RdpAssist.Client.Infrastructure;

namespace RdpAssist.Client.Host;

/// <summary>
/// 画面优化：远程会话 60 帧、优先使用硬件 H.264/AVC 编码。
/// 第一次改动前的原值记在 display-tweaks.json，取消勾选或关闭远程协助时放回。
/// </summary>
public static class DisplayTweaks
{
    private const string FrameRate = "DWMFRAMEINTERVAL";
    private const string HardwareEncode = "AVCHardwareEncodePreferred";

    private static readonly Dictionary<string, string> Keys = new()
    {
        [FrameRate] = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations",
        [HardwareEncode] = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
    };

    private static string FilePath => Path.Combine(AppPaths.Root, "display-tweaks.json");

    public static void Apply(HostSettings settings)
    {
        var originals = Load();
        // 15 is the frame interval that gives 60 frames a second.
        Set(originals, FrameRate, settings.HighFrameRate ? 15 : null);
        Set(originals, HardwareEncode, settings.HardwareEncoding ? 1 : null);
    }

    public static void RestoreAll()
    {
        var originals = Load();
        foreach (var name in originals.Keys.ToList()) Set(originals, name, null);
    }

    /// <summary>A number writes the value, first recording the original; null puts the original back.</summary>
    private static void Set(Dictionary<string, int?> originals, string name, int? value)
    {
        if (value != null)
        {
            if (originals.TryAdd(name, SystemConfigurator.ReadDword(Keys[name], name))) Save(originals);
            SystemConfigurator.WriteDword(Keys[name], name, value);
        }
        else if (originals.Remove(name, out var original))
        {
            SystemConfigurator.WriteDword(Keys[name], name, original);
            Save(originals);
            Log.Info($"画面优化 {name} 已还原");
        }
    }

    private static Dictionary<string, int?> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, int?>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warn("画面优化原值文件无法读取：" + ex.Message);
        }
        return [];
    }

    private static void Save(Dictionary<string, int?> originals)
    {
        if (originals.Count == 0) File.Delete(FilePath);
        else File.WriteAllText(FilePath, JsonSerializer.Serialize(originals));
    }
}
