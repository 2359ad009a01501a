/*
 * Connects the main window to one signaling link and to the host and controller services built on
 * it, turning their events into control updates on the UI thread via Dispatcher.Invoke. The link
 * receives delegates rather than values, so each time it asks it gets the current verify-code hash
 * and settings. The plain verify code exists only in a field of this window, and the cloud is only
 * ever given its hash. Enabling, disabling, refreshing the code and changing settings first change
 * local state, then report to the cloud only while the link is online. Closing is held back until
 * sessions, the host and the link have been torn down.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using RdpAssist.Client.Controller;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Client.Net;
using RdpAssist.Shared;

namespace RdpAssist.Client.Views;

/// <summary>
/// 主窗口：展示身份与状态，开启/关闭被控方，主动控制他人。
/// </summary>
public partial class MainWindow : Window
{
    // ── 能力设置 ──
    private HostSettings _settings = HostSettings.Load();

    private readonly ClientConfig _config;
    /// <summary>
    /// These stay null when the constructor returns early for a missing server URL, which is why
    /// every handler checks them before use.
    /// </summary>
    private readonly DeviceIdentity? _identity;
    private readonly ServerLink? _link;
    private readonly HostService? _host;
    private readonly ControllerService? _controller;

    private string? _verifyCode;     // 开启时生成，关闭即清空
    private AssistBar? _bar;
    private string? _receivedPath;   // 最近收到的文件在哪
    private bool _closing;           // 退出前的清理已开始

    public MainWindow()
    {
        InitializeComponent();
        // ToString(3) gives major.minor.build, for example "v1.4.2"; with no version the label
        // reads just "v".
        VersionText.Text = "v" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        _config = ClientConfig.Load();

        if (string.IsNullOrWhiteSpace(_config.ServerUrl))
        {
            SetStatus(false, "缺少云端地址：请检查程序目录下的 rdpassist.json");
            // Both actions are disabled and no service is created, so the window only shows the
            // error status.
            EnableHostButton.IsEnabled = ConnectButton.IsEnabled = false;
            return;
        }

        // 上一次异常退出时残留的敏感状态，启动时先全部还原
        HostService.Recover();
        ControllerService.Recover();

        // 已处于开启状态时重新生成验证码
        if (HostService.Enabled)
            _verifyCode = VerifyCode.Generate();

        _identity = DeviceIdentity.Load(_config.ServerUrl);
        // CurrentVerifyHash and the settings lambda are evaluated on each call, so later code
        // changes and dialog results are seen without rebuilding the link.
        _link = new ServerLink(
            _config.ServerUrl,
            _identity,
            CurrentVerifyHash,
            () => _settings.ToInfo());

        _link.StatusChanged += (online, text) => Dispatcher.Invoke(() =>
        {
            SetStatus(online, text);
            // Until the link has a device code, a dash placeholder is shown.
            DeviceCodeText.Text = _link.DeviceCode is { } c ? VerifyCode.FormatDeviceCode(c) : "— — —";
        });

        // AskConsent returns the consent window's task from the UI thread, so the host awaits the
        // user's answer; AllFinished rotates the code so a code seen during one assist cannot be
        // reused.
        _host = new HostService(_link, () => _settings)
        {
            AskConsent = (req, defaultViewOnly, ct) =>
                Dispatcher.Invoke(() => ConsentWindow.AskAsync(req, defaultViewOnly, ct)),
            SessionsChanged = people => Dispatcher.Invoke(() => UpdateBar(people)),
            // 所有协助都结束或撤销时重换验证码（按次生成）
            AllFinished = () => Dispatcher.Invoke(() => RefreshVerifyCodeAsync()),
            Notice = (text, target) => Dispatcher.Invoke(() =>
            {
                FooterText.Text = text;
                // The notice always reaches the footer and also reaches the floating bar when one
                // is open.
                _bar?.ShowNotice(text, target);
            }),
        };

        _controller = new ControllerService(_link);
        _controller.StateChanged += view => Dispatcher.Invoke(() => UpdateControllerUi(view));
        _controller.Notice += (text, target) => Dispatcher.Invoke(() =>
        {
            ConnectStatus.Foreground = Brushes.Black;
            ConnectStatus.Text = text;
            _receivedPath = target;
            // The "open received file" link appears only when the notice carries a target path,
            // which is also stored for OpenReceived_Click.
            OpenReceivedLink.Visibility = target is null ? Visibility.Collapsed : Visibility.Visible;
        });

        RefreshHostUi();

        // The link starts only after the window has loaded, so its first status callbacks find the
        // controls ready.
        Loaded += async (_, _) => await _link.StartAsync();
        Closing += OnClosing;
    }

    /// <summary>把明文验证码的摘要交给信令（云端只见摘要，不见明文）。</summary>
    private string? CurrentVerifyHash()
        => _verifyCode is null || _identity?.DeviceCode is null
            ? null
            : VerifyCode.Hash(_identity.DeviceCode, _verifyCode);

    // ── 顶栏 ──

    private void SetStatus(bool online, string text)
    {
        // Green when online, grey when offline.
        StatusDot.Fill = online ? new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A))
                                : new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF));
        StatusText.Text = text;
    }

    private void RefreshHostUi()
    {
        // A non-null reason both blocks enabling and replaces the hint text; null means this
        // system can be enabled.
        var unsupported = SystemConfigurator.Unsupported();
        var enabled = HostService.Enabled;
        EnableHostButton.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        EnableHostButton.IsEnabled = unsupported is null;
        DisableHostLink.IsEnabled = enabled;
        DisableHostLink.Foreground = enabled ? Brushes.SteelBlue : Brushes.LightGray;
        RefreshCodeButton.IsEnabled = enabled;
        // The code is shown only when hosting is on and a code exists; otherwise the label reads
        // "not enabled".
        VerifyCodeText.Text = enabled && _verifyCode is not null ? _verifyCode : "未开启";
        // With no unsupported reason, the hint depends on the enabled flag, then on whether a long
        // password is set, then on whether it skips consent.
        HostHint.Text = unsupported ?? (enabled
            ? _settings.LongPasswordHash is null
                ? "已开启。有人请求协助时会先征求你的同意。"
                : _settings.LongPasswordNoConsent
                    ? "已开启，并设置了长期密码（使用长期密码连接时不需要你确认）。"
                    : "已开启，并设置了长期密码。"
            : "开启后会配置远程桌面和防火墙，并创建一个隐藏的临时账号（平时禁用，密码每次随机）。关闭时全部还原。");
    }

    private async void EnableHost_Click(object sender, RoutedEventArgs e)
    {
        EnableHostButton.IsEnabled = false;
        HostHint.Text = "正在配置系统…";
        try
        {
            // System configuration runs on the thread pool; if it throws, no code is generated and
            // _verifyCode keeps its old value.
            await Task.Run(SystemConfigurator.Enable);
            _verifyCode = VerifyCode.Generate();
            if (_link?.Online == true)
                await _link.UpdateVerifyCodeAsync(CurrentVerifyHash());
        }
        catch (Exception ex)
        {
            Log.Error("开启远程协助失败", ex);
            MessageBox.Show(this, ex.Message, "开启失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs after both success and failure, which also re-enables the button unless the system
        // is unsupported.
        RefreshHostUi();
    }

    private async void DisableHost_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "关闭后别人将不能协助本机，并还原开启前的系统设置（包括画面优化）。继续？",
                            "关闭远程协助", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // Sessions are ended first, then the cloud is told there is no code, then system
            // settings are reverted; an exception at any step skips the rest and goes to the
            // message box.
            if (_host is not null)
                await _host.DisconnectAsync();
            _verifyCode = null;
            if (_link?.Online == true)
                await _link.UpdateVerifyCodeAsync(null);   // 上报「未开启」，别人不能再连
            await Task.Run(() =>
            {
                SystemConfigurator.Disable();
                DisplayTweaks.RestoreAll();    // 画面优化随开启一起会话化，关闭即回滚
            });
            // The frame-rate and hardware-encoding options are reset along with the display
            // rollback.
            _settings.HighFrameRate = _settings.HardwareEncoding = false;
            _settings.Save();
        }
        catch (Exception ex)
        {
            Log.Error("关闭远程协助失败", ex);
            MessageBox.Show(this, ex.Message, "关闭失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        RefreshHostUi();
    }

    private async void RefreshCode_Click(object sender, RoutedEventArgs e)
        => await RefreshVerifyCodeAsync();

    /// <summary>换一个全新的 6 位验证码，让之前看到的人不能再用（也用于每次协助结束后）。</summary>
    private async Task RefreshVerifyCodeAsync()
    {
        // Does nothing while hosting is off, so an AllFinished callback after disabling does not
        // bring back a code.
        if (!HostService.Enabled) return;
        _verifyCode = VerifyCode.Generate();
        RefreshHostUi();
        try
        {
            if (_link?.Online == true)
                await _link.UpdateVerifyCodeAsync(CurrentVerifyHash());
        }
        catch (Exception ex) { Log.Warn("上报验证码失败：" + ex.Message); }
    }

    // ── 协助浮窗 ──

    private void UpdateBar(IReadOnlyList<HostSessionView> people)
    {
        // An empty list closes and forgets the bar, so the next non-empty list creates a fresh
        // one.
        if (people.Count == 0)
        {
            _bar?.Close();
            _bar = null;
            return;
        }
        if (_bar is null && _host is not null)
        {
            // AllowFileTransfer is read only when the bar is created; later settings changes do
            // not reach an open bar.
            _bar = new AssistBar(_host, _settings.AllowFileTransfer);
            _bar.Show();
        }
        _bar?.Update(people);
    }

    // ── 设置 ──

    /// <summary>改了设置：立即应用，并同步到云端。</summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SettingsWindow(_settings) { Owner = this };
        // Cancelling or a null result leaves the current settings untouched.
        if (dlg.ShowDialog() != true || dlg.Result is null) return;
        _settings = dlg.Result;
        RefreshHostUi();
        try
        {
            // Applied locally first; if the upload fails, the local settings stay in effect and
            // the user is told.
            if (_link?.Online == true)
                await _link.UpdateHostSettingsAsync(_settings.ToInfo());
        }
        catch (Exception ex)
        {
            Log.Warn("上报设置失败：" + ex.Message);
            MessageBox.Show(this, "设置已保存在本机，但同步到云端失败：" + ex.Message + "\n重新连接云端后会自动同步。",
                            "设置");
        }
    }

    // ── 控制方 ──

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null || _link is null) return;

        // Checks run in order (code length, empty secret, link online) and each stops with a
        // message before anything is sent.
        var code = VerifyCode.NormalizeDeviceCode(TargetCodeBox.Text);
        var secret = TargetSecretBox.Password.Trim();
        if (code.Length != 9) { ConnectStatus.Text = "识别码是 9 位数字"; return; }
        if (secret.Length == 0) { ConnectStatus.Text = "请输入验证码或长期密码"; return; }
        if (!_link.Online) { ConnectStatus.Text = "未连接云端"; return; }

        ConnectButton.IsEnabled = false;
        ConnectStatus.Foreground = Brushes.Black;
        OpenReceivedLink.Visibility = Visibility.Collapsed;
        try
        {
            // Progress text comes back through the callback and is marshalled to the UI thread.
            await _controller.ConnectAsync(code, secret, text => Dispatcher.Invoke(() => ConnectStatus.Text = text));
            // Cleared only on success, so after a failure the typed secret stays for a retry.
            TargetSecretBox.Clear();   // 连上后密码没有用了，清掉
        }
        catch (Exception ex)
        {
            Log.Warn("连接失败：" + ex.Message);
            ConnectStatus.Foreground = Brushes.Firebrick;
            ConnectStatus.Text = ex.Message;
        }
        finally
        {
            // Re-enabled in finally so a failed attempt never leaves the button stuck.
            ConnectButton.IsEnabled = true;
        }
    }

    private void UpdateControllerUi(ControllerSessionView? view)
    {
        // A null view means no active session: the connect form is shown and the session panel
        // hidden.
        ConnectForm.Visibility = view is null ? Visibility.Visible : Visibility.Collapsed;
        ActivePanel.Visibility = view is null ? Visibility.Collapsed : Visibility.Visible;
        if (view is null) return;
        ActiveTitle.Text = "正在协助 " + view.TargetName;
        ActiveMode.Text = view.ViewOnly ? "对方设置为只能看" : "可以操作";
        SendFileButton.Visibility = view.CanTransfer ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        var dlg = new OpenFileDialog { Title = "选择要发送给对方的文件", Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        // Files are sent one after another; a failure shows its error, but the loop moves on, and
        // the next file's status replaces that message.
        foreach (var path in dlg.FileNames)
        {
            ConnectStatus.Foreground = Brushes.Black;
            ConnectStatus.Text = "正在发送：" + Path.GetFileName(path) + "…";
            try { await _controller.SendFileAsync(path); }
            catch (Exception ex)
            {
                Log.Warn("发送文件失败：" + ex.Message);
                ConnectStatus.Foreground = Brushes.Firebrick;
                ConnectStatus.Text = "发送失败：" + ex.Message;
            }
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _controller?.Stop();

    private void OpenReceived_Click(object sender, RoutedEventArgs e)
        => AssistBar.OpenInExplorer(_receivedPath);

    // ── 自检 ──

    private void SelfCheck_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives a snapshot of the online flag and the current status text.
        var win = new SelfCheckWindow(_link?.Online == true, StatusText.Text) { Owner = this };
        win.ShowDialog();
    }

    // ── 退出 ──

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancel must be set before the first await, because setting it afterwards no longer
        // stops the close. The window closes again itself once the cleanup below has finished.
        e.Cancel = true;
        // A close request during cleanup stays cancelled and is ignored.
        if (_closing) return;
        // The question is asked only while a session is busy; answering No leaves Cancel set, so
        // the window stays open.
        if ((_host?.Busy == true || _controller?.Busy == true)
            && MessageBox.Show(this, "正在协助中，退出将断开。确定退出？", "RDP 协助",
                               MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        _closing = true;
        try
        {
            // The controller stops before the host disconnects, and the link is disposed only
            // after both.
            _controller?.Stop();
            if (_host is not null) await _host.DisconnectAsync();   // 顺便把被控方还原
            HostService.Recover();
            if (_link is not null) await _link.DisposeAsync();
            _identity?.Dispose();
        }
        finally
        {
            // The handler is removed first so this Close is not intercepted again; being in
            // finally, the window closes even if cleanup throws.
            Closing -= OnClosing;
            Close();
        }
    }
}
