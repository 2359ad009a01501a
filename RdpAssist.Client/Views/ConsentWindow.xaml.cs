/*
 * Asks the local user to accept or reject an incoming request and returns the answer as a task.
 * AskAsync shows the window and returns a task that completes on the first of a button click, the
 * countdown reaching zero, the window closing, or cancellation; every path except the two accept
 * buttons yields Reject.
 */
using System.Windows;
using System.Windows.Threading;
using RdpAssist.Client.Host;
using RdpAssist.Shared;

namespace RdpAssist.Client.Views;

/// <summary>被控方弹出的同意/拒绝窗。40 秒无操作视为拒绝。</summary>
public partial class ConsentWindow : Window
{
    private const int CountdownSeconds = 40;

    /// <summary>
    /// Set once by Done; all later triggers are ignored.
    /// </summary>
    private readonly TaskCompletionSource<ConsentChoice> _result = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _remaining = CountdownSeconds;

    private ConsentWindow(IncomingRequest req, bool defaultViewOnly)
    {
        InitializeComponent();
        WhoText.Text = $"请求方：{req.ControllerName}（{req.ControllerAddress}）" +
                       (req.ByLongPassword ? "，使用长期密码" : "");

        // 当前模式作为默认按钮突出显示
        var primary = (Style)FindResource("Primary");
        if (defaultViewOnly) ViewButton.Style = primary; else ControlButton.Style = primary;

        UpdateRejectText();
        _timer.Tick += (_, _) =>
        {
            // With the pre-decrement, the label counts 39 down to 1 on the first 39 ticks, and the
            // 40th tick rejects.
            if (--_remaining <= 0) Done(ConsentChoice.Reject);
            else UpdateRejectText();
        };
        _timer.Start();

        // Closing from the title bar counts as a reject; when Done closes the window itself, the
        // result is already set, so this call does nothing.
        Closed += (_, _) => Done(ConsentChoice.Reject);
    }

    public static Task<ConsentChoice> AskAsync(IncomingRequest req, bool defaultViewOnly, CancellationToken ct)
    {
        var w = new ConsentWindow(req, defaultViewOnly);
        // The token may be cancelled on another thread, so Done is marshalled to the window's
        // dispatcher.
        ct.Register(() => w.Dispatcher.BeginInvoke(() => w.Done(ConsentChoice.Reject)));
        w.Show();
        w.Activate();
        return w._result.Task;
    }

    private void UpdateRejectText() => RejectButton.Content = $"拒绝（{_remaining}）";

    private void Done(ConsentChoice choice)
    {
        // The first caller wins; returning early also ends the re-entry through the Closed handler
        // when Close is called below.
        if (!_result.TrySetResult(choice)) return;
        _timer.Stop();
        if (IsVisible) Close();
    }

    private void Reject_Click(object sender, RoutedEventArgs e) => Done(ConsentChoice.Reject);
    private void View_Click(object sender, RoutedEventArgs e) => Done(ConsentChoice.ViewOnly);
    private void Control_Click(object sender, RoutedEventArgs e) => Done(ConsentChoice.Control);
}
