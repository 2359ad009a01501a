/*
 * Runs the self-check on a background thread once the window has loaded, then shows and logs the
 * formatted result; any exception is shown in the result box instead.
 */
using System.Windows;
using RdpAssist.Client.Host;
using RdpAssist.Client.Infrastructure;

namespace RdpAssist.Client.Views;

/// <summary>自检结果窗口，打开时自动跑一遍并详细记录日志。</summary>
public partial class SelfCheckWindow : Window
{
    public SelfCheckWindow(bool cloudOnline, string cloudText)
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            try
            {
                // Only the check runs off the UI thread; formatting and display happen back on it.
                var items = await Task.Run(() => SelfCheck.Run(cloudOnline, cloudText));
                var text = SelfCheck.Format(items);
                ResultBox.Text = text;
                Log.Info("自检结果\n" + text);
            }
            catch (Exception ex)
            {
                ResultBox.Text = "自检出错：" + ex.Message;
                Log.Error("自检出错", ex);
            }
        };
    }
    /// <summary>
    /// Copies whatever the box holds, including an error message.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(ResultBox.Text);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
