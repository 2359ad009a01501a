// 云端替身：产品云端服务器的简化替代品（不是真正的云端），仅供本地调试与测试。
namespace RdpAssist.CloudStub;

public static class CloudStub
{
    /// <summary>建好（未启动）的替身：SignalR 集线器在 /hub，未指定 --urls / ASPNETCORE_URLS 时监听 http://127.0.0.1:5080。</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<CloudState>();
        var app = builder.Build();
        app.MapHub<CloudHub>("/hub");
        return app;
    }
}
