/*
 * Checks client rules that need no cloud: settings and config files on disk, naming of received
 * files, self-check text and the wording of session ends. The settings and config tests write real
 * files (settings.json under AppPaths.Root, rdpassist.json beside the test binary) and clean up in
 * finally blocks. Assertions compare whole objects or exact strings, so any change to a default
 * value or to user-facing text shows up here.
 */
using RdpAssist.Client.Controller;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Shared;
using Xunit;

namespace RdpAssist.Tests;

public sealed class ClientRulesTests
{
    [Fact]
    public void Host_settings_keep_every_saved_value_fall_back_on_bad_files_and_clamp_the_count()
    {
        // The directory must exist before the broken file is written straight to path further
        // down.
        Directory.CreateDirectory(AppPaths.Root);
        var path = Path.Combine(AppPaths.Root, "settings.json");
        // Sets every listed property so that the strict comparison after Load covers each of them.
        var saved = new HostSettings
        {
            MaxControllers = 3, LongPasswordHash = "h", LongPasswordNoConsent = false, DefaultViewOnly = true,
            AllowFileTransfer = false, HighFrameRate = true, HardwareEncoding = true, AutoStart = true, StayOnlineWhenLocked = true,
        };
        try
        {
            saved.Save();
            Assert.Equivalent(saved, HostSettings.Load(), strict: true);
            // Malformed JSON must not throw: Load has to give back a settings object equivalent to
            // a freshly constructed one.
            File.WriteAllText(path, "{ broken");
            Assert.Equivalent(new HostSettings(), HostSettings.Load(), strict: true);
        }
        finally { File.Delete(path); }

        // The two checks pin both ends of the clamp on MaxControllers: 0 becomes 1 and 9 becomes
        // 5.
        Assert.Equal(new HostSettingsInfo(1, null!), new HostSettings { MaxControllers = 0 }.ToInfo());
        Assert.Equal(5, new HostSettings { MaxControllers = 9 }.ToInfo().MaxControllers);
    }

    [Fact]
    public void Client_config_reads_a_hand_edited_file_and_defaults_without_one()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "rdpassist.json");
        // Any existing config is kept in memory and written back in finally.
        var original = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            // The file carries a // comment and a lowercase key, so Load must accept comments and
            // match property names regardless of case.
            File.WriteAllText(path, "{\n  // 本机\n  \"serverurl\": \"http://localhost:5080\"\n}");
            Assert.Equal("http://localhost:5080", ClientConfig.Load().ServerUrl);
            // A file holding only the JSON literal null gives the same empty ServerUrl as a
            // missing file.
            File.WriteAllText(path, "null");
            Assert.Equal("", ClientConfig.Load().ServerUrl);
            File.Delete(path);
            Assert.Equal("", ClientConfig.Load().ServerUrl);
        }
        finally { if (original is not null) File.WriteAllText(path, original); }
    }

    [Fact]
    public void Unique_path_drops_folders_and_numbers_taken_names()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The folder part of the incoming name is dropped and only the file name is kept.
            Assert.Equal(Path.Combine(folder, "a.txt"), TransferShare.UniquePath(folder, "sub/a.txt"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "");
            File.WriteAllText(Path.Combine(folder, "a (1).txt"), "");
            // With a.txt and a (1).txt both taken, the number goes before the extension and counts
            // up to the first free name.
            Assert.Equal(Path.Combine(folder, "a (2).txt"), TransferShare.UniquePath(folder, "a.txt"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Self_check_text_tags_each_level()
    {
        // One entry per level, so each bracketed tag and the label：detail layout (full-width
        // colon) is checked once.
        var text = SelfCheck.Format([
            new(SelfCheck.Level.Ok, "系统版本", "专业版"), new(SelfCheck.Level.Warn, "当前会话", "已锁屏"),
            new(SelfCheck.Level.Fail, "云端连接", "断开"), new(SelfCheck.Level.Info, "远程协助", "未开启"),
        ]);
        Assert.StartsWith("RDP 协助 自检", text);
        // Line endings are normalised so the check for the line break after an entry passes on any
        // platform.
        Assert.Contains("[通过] 系统版本：专业版\n", text.ReplaceLineEndings("\n"));
        Assert.Contains("[注意] 当前会话：已锁屏", text);
        Assert.Contains("[失败] 云端连接：断开", text);
        Assert.Contains("[信息] 远程协助：未开启", text);
    }

    /// <summary>
    /// PeerBusy uses the detail when given and otherwise a generic text, PeerOffline ignores the
    /// detail, and ConnectFailed without detail falls back to a text naming the enum value.
    /// </summary>
    [Theory]
    [InlineData(EndReason.PeerBusy, "对方电脑已锁屏", "对方电脑已锁屏")]
    [InlineData(EndReason.PeerBusy, null, "对方电脑当前不能被协助")]
    [InlineData(EndReason.PeerOffline, "ignored", "对方已离线")]
    [InlineData(EndReason.ConnectFailed, null, "会话已结束（ConnectFailed）")]
    [InlineData(EndReason.ControllerLeft, "控制方已离开", "控制方已离开")]
    public void Session_ends_are_described_for_the_user(EndReason reason, string? detail, string expected) =>
        Assert.Equal(expected, ControllerService.DescribeEnd(new SessionUpdateMessage(Guid.NewGuid(), SessionState.Ended, reason, detail)));
}
