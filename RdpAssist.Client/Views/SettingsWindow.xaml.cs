/*
 * Edits a clone of the host settings in a modal dialog and hands it back only after it has been
 * applied and saved. The constructor fills the controls from the clone. The password buttons
 * change only a pending hash held in the window. Save checks any new password, copies the controls
 * into the clone, updates the logon task and display tweaks, writes the file, then sets Result and
 * closes with true. Cancel or any failure leaves Result null, and the caller's own object is never
 * touched.
 */
using System.Windows;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;
using RdpAssist.Shared;

namespace RdpAssist.Client.Views;

public partial class SettingsWindow : Window
{
    private readonly HostSettings _settings;
    /// <summary>
    /// This is the pending long-password hash. It starts as the saved one, null means no password,
    /// and it reaches the settings only in Save.
    /// </summary>
    private string? _passwordHash;
    /// <summary>
    /// Marks that the pending hash differs from the loaded one; here it only changes the status
    /// text.
    /// </summary>
    private bool _passwordChanged;

    public HostSettings? Result { get; private set; }

    public SettingsWindow(HostSettings current)
    {
        InitializeComponent();
        _settings = current.Clone();
        _passwordHash = _settings.LongPasswordHash;
        NoConsent.IsChecked = _settings.LongPasswordNoConsent;
        // The index is the count minus one, so 3 selects index 2; out-of-range stored values are
        // clamped first.
        MaxControllers.SelectedIndex = Math.Clamp(_settings.MaxControllers, 1, 5) - 1;
        DefaultViewOnly.IsChecked = _settings.DefaultViewOnly;
        AllowFiles.IsChecked = _settings.AllowFileTransfer;
        HighFrameRate.IsChecked = _settings.HighFrameRate;
        HardwareEncoding.IsChecked = _settings.HardwareEncoding;
        AutoStart.IsChecked = _settings.AutoStart;
        StayOnline.IsChecked = _settings.StayOnlineWhenLocked;
        RefreshPasswordState();
    }

    private void RefreshPasswordState()
    {
        PasswordState.Text = _passwordHash == null ? "未设置"
            : _passwordChanged ? "已修改（保存后生效）" : "已设置";
        SetPasswordButton.Content = _passwordHash == null ? "设置" : "修改";
        ClearPasswordButton.IsEnabled = _passwordHash != null;
    }

    /// <summary>
    /// This only reveals the editor; the typed password is checked and hashed in Save.
    /// </summary>
    private void SetPassword_Click(object sender, RoutedEventArgs e)
    {
        PasswordEditor.Visibility = Visibility.Visible;
        NewPassword.Focus();
    }

    /// <summary>
    /// Clearing changes only the pending hash until Save succeeds. The editor is hidden and emptied
    /// so Save cannot pick up a half-typed password.
    /// </summary>
    private void ClearPassword_Click(object sender, RoutedEventArgs e)
    {
        _passwordHash = null;
        _passwordChanged = true;
        PasswordEditor.Visibility = Visibility.Collapsed;
        NewPassword.Clear();
        ConfirmPassword.Clear();
        RefreshPasswordState();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A new password is taken only when the editor is open and not empty; otherwise the
        // pending hash, kept or cleared, is used as it is.
        if (PasswordEditor.Visibility == Visibility.Visible && NewPassword.Password.Length > 0)
        {
            // Length counts UTF-16 characters, with a minimum of 8.
            if (NewPassword.Password.Length < 8)
            {
                MessageBox.Show(this, "长期密码至少 8 位。", "设置",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (NewPassword.Password != ConfirmPassword.Password)
            {
                MessageBox.Show(this, "两次输入的长期密码不一致。", "设置", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The warning mentions skipping confirmation only when the no-consent box is ticked.
            // Declining returns with nothing assigned and leaves the dialog open.
            var warn = "设置长期密码后，知道密码的人可以随时连接这台电脑"
                + (NoConsent.IsChecked == true ? "，并且不需要你确认" : "") + "。\n\n"
                + "不要把长期密码告诉自称客服、公安、银行、平台工作人员的陌生人。\n\n"
                + "确定设置？";
            if (MessageBox.Show(this, warn, "防诈骗提醒", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Only the hash is kept; the plain text stays in the password boxes.
            _passwordHash = PasswordHash.Create(NewPassword.Password);
            _passwordChanged = true;
        }

        _settings.LongPasswordHash = _passwordHash;
        _settings.LongPasswordNoConsent = NoConsent.IsChecked == true;
        // The index maps back to the count, so index 0 stores 1.
        _settings.MaxControllers = MaxControllers.SelectedIndex + 1;
        _settings.DefaultViewOnly = DefaultViewOnly.IsChecked == true;
        _settings.AllowFileTransfer = AllowFiles.IsChecked == true;
        _settings.HighFrameRate = HighFrameRate.IsChecked == true;
        _settings.HardwareEncoding = HardwareEncoding.IsChecked == true;
        _settings.StayOnlineWhenLocked = StayOnline.IsChecked == true;

        try
        {
            // Tweaks are applied before the file is written. If either step throws, the dialog
            // stays open and Result stays null. The logon task is touched only when the box
            // changed, and AutoStart is written after that succeeds, so a failure is retried on the
            // next save.
            if (_settings.AutoStart != (AutoStart.IsChecked == true))
                SystemConfigurator.SetAutoStart(AutoStart.IsChecked == true);
            _settings.AutoStart = AutoStart.IsChecked == true;
            // Display tweaks receive the clone after all the new values above have been copied in.
            DisplayTweaks.Apply(_settings);
            _settings.Save();
            // The log records only whether a password is set, never the hash.
            Log.Info($"设置已保存：人数 {_settings.MaxControllers}，长期密码 {(_settings.LongPasswordHash == null ? "无" : "有")}，"
                     + $"免确认 {_settings.LongPasswordNoConsent}，默认只能看 {_settings.DefaultViewOnly}，传文件 {_settings.AllowFileTransfer}，"
                     + $"60 帧 {_settings.HighFrameRate}，硬件编码 {_settings.HardwareEncoding}，"
                     + $"开机启动 {_settings.AutoStart}，锁屏后保持在线 {_settings.StayOnlineWhenLocked}");
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; nothing is logged here.
            MessageBox.Show(this, ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Result is the edited clone; the caller decides whether to adopt it in place of its own
        // settings.
        Result = _settings;
        DialogResult = true;
    }

    /// <summary>
    /// Closing with false leaves Result null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
