/*
 * Opens the main window and sends startup failures and unhandled exceptions to one handler. The
 * handler appends a timestamped entry to a log beside the executable, then shows a message box.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SettingsEditor;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Must run before any window is created; it routes UI-thread exceptions to
        // ThreadException.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ShowStartupError("UI スレッド例外", e.Exception);
        // A non-Exception object becomes null, so the handler shows its fallback text.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowStartupError("未処理例外", e.ExceptionObject as Exception);

        try
        {
            Application.EnableVisualStyles();
            // Must also precede the first window, like SetUnhandledExceptionMode above.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            ShowStartupError("起動失敗", ex);
        }
    }

    private static void ShowStartupError(string title, Exception ex)
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.startup.log");
        var detail = ex?.ToString() ?? "不明な例外が発生しました。";

        try
        {
            // Writes without a byte-order mark and throws on invalid characters; any failure is
            // swallowed.
            File.AppendAllText(
                log,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}{Environment.NewLine}{detail}{Environment.NewLine}{Environment.NewLine}",
                new UTF8Encoding(false, true));
        }
        catch
        {
            // ログ保存に失敗しても、起動失敗の表示は続ける。
        }

        try
        {
            MessageBox.Show(
                $"{title}\r\n\r\n{detail}\r\n\r\nログ: {log}",
                "Settings 起動エラー",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch
        {
            // 表示に失敗しても無視する。
        }
    }
}
