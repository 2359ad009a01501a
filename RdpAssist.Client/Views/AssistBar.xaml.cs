/*
 * A top-centred bar on the assisted computer that shows who is connected and lets the local user
 * restrict, disconnect or send files to them. Update rebuilds the caption, the bar-wide view-only
 * button and one row per session from the latest list, and each button calls HostService with that
 * session's id, or with null from the bar-wide buttons. ShowNotice shows a message that hides
 * itself after 20 seconds, optionally with a button that opens a path in Explorer.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;

namespace RdpAssist.Client.Views;

public partial class AssistBar : Window
{
    private readonly HostService _host;
    private readonly bool _canTransfer;
    /// <summary>
    /// The Tick handler hides the notice and stops the timer, so it fires once per ShowNotice.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Starts empty so ViewOnly_Click works before the first Update: All on an empty list is true,
    /// so it requests view-only false.
    /// </summary>
    private IReadOnlyList<HostSessionView> _people = Array.Empty<HostSessionView>();
    private string? _openTarget;

    public AssistBar(HostService host, bool canTransfer)
    {
        InitializeComponent();
        _host = host;
        _canTransfer = canTransfer;
        SendFileButton.Visibility = canTransfer ? Visibility.Visible : Visibility.Collapsed;
        _noticeTimer.Tick += (_, _) => { NoticePanel.Visibility = Visibility.Collapsed; _noticeTimer.Stop(); };
        // The width follows the content, so the bar is recentred after every size change.
        SizeChanged += (_, _) => Center();
    }

    private void Center()
    {
        // Example: with a 1920-wide work area and a 600-wide bar, Left = (1920 - 600) / 2 = 660.
        Left = (SystemParameters.WorkArea.Width - ActualWidth) / 2;
        Top = 0;
    }

    public void Update(IReadOnlyList<HostSessionView> people)
    {
        _people = people;
        // Requires a non-empty list, because people[0] is read in both branches.
        WhoText.Text = people.Count == 1
            ? people[0].ControllerName + " 正在协助你的电脑"
            : $"{people[0].ControllerName} 等 {people.Count} 人正在协助你的电脑";
        // The button offers "allow" only when every session is view-only; a single controlling
        // session switches it to the restrict label.
        bool allViewOnly = people.All(p => p.ViewOnly);
        ViewOnlyButton.Content = allViewOnly ? "允许操作" : "禁止操作（只能看）";
        ExpandButton.Visibility = people.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // With more than one person, the panel keeps its current expanded or collapsed state.
        if (people.Count <= 1) PeoplePanel.Visibility = Visibility.Collapsed;

        PeoplePanel.Children.Clear();
        foreach (var p in people)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var kick = new Button { Content = "断开", Style = (Style)FindResource("BarButton"), Tag = p.Id };
            // p is a fresh loop variable each iteration, so every row's buttons act on their own
            // session id.
            kick.Click += async (_, _) => await _host.DisconnectAsync(p.Id);
            var toggle = new Button { Content = p.ViewOnly ? "允许操作" : "只能看", Style = (Style)FindResource("BarButton") };
            // Sends the inverse of the ViewOnly value captured when this row was built; the next
            // Update rebuilds the row.
            toggle.Click += async (_, _) => await _host.SetViewOnlyAsync(p.Id, !p.ViewOnly);
            DockPanel.SetDock(kick, Dock.Right);
            DockPanel.SetDock(toggle, Dock.Right);
            row.Children.Add(kick);
            row.Children.Add(toggle);
            row.Children.Add(new TextBlock
            {
                Text = $"{p.ControllerName}（{p.ControllerAddress}）　{(p.ViewOnly ? "只能看" : "可以操作")}",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            PeoplePanel.Children.Add(row);
        }
    }

    public void ShowNotice(string text, string? openTarget)
    {
        NoticeText.Text = text;
        _openTarget = openTarget;
        OpenButton.Visibility = openTarget == null ? Visibility.Collapsed : Visibility.Visible;
        NoticePanel.Visibility = Visibility.Visible;
        // Stopping before starting restarts the countdown, so a new notice gets the full 20
        // seconds.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private async void ViewOnly_Click(object sender, RoutedEventArgs e)
        => await _host.SetViewOnlyAsync(null, !_people.All(p => p.ViewOnly));

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        if (!_canTransfer) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择要发送给对方的文件", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var path in dialog.FileNames)
        {
            // Files are sent one after another. A failure shows a notice and the loop continues,
            // so later failures replace earlier notices.
            try { await _host.SendFileAsync(path); }
            catch (Exception ex)
            {
                ShowNotice("发送失败：" + ex.Message, null);
                Log.Warn("发送文件失败：" + ex.Message);
            }
        }
    }

    private async void DisconnectAll_Click(object sender, RoutedEventArgs e)
        => await _host.DisconnectAsync(null);

    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        bool show = PeoplePanel.Visibility != Visibility.Visible;
        PeoplePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ExpandButton.Content = show ? "▴" : "▾";
    }

    private void Open_Click(object sender, RoutedEventArgs e) => OpenInExplorer(_openTarget);

    public static void OpenInExplorer(string? target)
    {
        if (target == null) return;
        try
        {
            // An existing file is opened with /select, which highlights it in its folder; any
            // other path is passed to Explorer directly. Quotes keep paths with spaces intact.
            Process.Start(new ProcessStartInfo("explorer.exe", File.Exists(target) ? $"/select,\"{target}\"" : $"\"{target}\"")
            { UseShellExecute = false });
        }
        catch (Exception ex) { Log.Warn("打开文件夹失败：" + ex.Message); }
    }

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only for a pressed button whose original source is not itself a Button.
        if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not Button) DragMove();
    }
}
