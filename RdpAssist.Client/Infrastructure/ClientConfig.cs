/*
 * Reads the server address from rdpassist.json beside the executable. A missing file or a JSON
 * null gives an empty ServerUrl, names match case-insensitively, comments are skipped, and
 * malformed JSON throws from Load.
 */
using System.Text.Json;

namespace RdpAssist.Client.Infrastructure;

/// <summary>客户端配置：rdpassist.json（和程序放一起）。找不到就用 ServerUrl 为空。</summary>
public sealed class ClientConfig
{
    public string ServerUrl { get; set; } = "";

    public static ClientConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "rdpassist.json");
        if (!File.Exists(path))
            return new ClientConfig();
        var text = File.ReadAllText(path);
        return JsonSerializer.Deserialize<ClientConfig>(text, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        }) ?? new ClientConfig();
    }
}
