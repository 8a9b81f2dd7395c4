/*
 * Uninstalls an application for the current user. Unless run quietly, it first asks for a Yes/No
 * confirmation. It then stops the app's processes and deletes its desktop shortcut, Start menu
 * folder and uninstall registry key. Finally it leaves deletion of its own install folder to a
 * detached batch script. Exit codes: 2 when the user declines, 1 when an exception escapes, 0
 * otherwise.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

class Uninst {
    const string AppName = "Groove Pressing";
    const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GroovePressing";

    [STAThread]
    static int Main(string[] args) {
        // /quiet skips the confirmation and the final notice, but a failure still shows an error
        // dialog.
        bool quiet = Array.IndexOf(args, "/quiet") >= 0;
        string myDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        if (!quiet) {
            var r = MessageBox.Show("确定卸载 Groove Pressing？\r\n\r\n（已经下载的音乐文件不会被删除）",
                                    AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return 2;
        }
        try {
            // 杀进程
            foreach (var p in Process.GetProcessesByName("GrooveServer")) { try { p.Kill(); } catch { } }
            foreach (var p in Process.GetProcessesByName("GroovePressing")) { try { p.Kill(); } catch { } }
            // Gives killed processes time to exit and release file handles before files are
            // deleted.
            System.Threading.Thread.Sleep(700);

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            // 桌面快捷方式
            try { File.Delete(Path.Combine(desktop, AppName + ".lnk")); } catch { }
            // Each cleanup step swallows its own failure, so one missing item does not stop the
            // rest.
            try { Directory.Delete(startDir, true); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); } catch { }

            // 让外壳延后删安装目录（本程序自己/绑定的程序都在其中），然后退出。
            string tmp = Path.Combine(Path.GetTempPath(), "gp_un_" + Guid.NewGuid().ToString("N") + ".cmd");
            // This executable runs from myDir, so the folder is removed by a script that first
            // pauses via ping, then deletes the folder and finally itself. Percent signs are
            // doubled so cmd does not expand them as variables.
            File.WriteAllText(tmp,
                "@echo off\r\nping -n 3 127.0.0.1 >nul\r\nrmdir /s /q \"" + myDir.Replace("%", "%%") + "\"\r\ndel /q \"" + tmp.Replace("%", "%%") + "\"\r\n");
            var si = new ProcessStartInfo("cmd.exe", "/c \"" + tmp + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(si);
            if (!quiet) MessageBox.Show("已卸载。", AppName);
        } catch (Exception ex) {
            MessageBox.Show("卸载失败：" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }
}
