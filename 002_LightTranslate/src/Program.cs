/*
 * A Windows Forms installer that copies three embedded resources into a fixed per-user folder,
 * adds desktop and Start menu shortcuts, and then turns its main button into a launcher. Main
 * shows the form, and each button click calls InstallOrLaunch. The first successful click refuses
 * to proceed while the installed executable is running, then calls Extract, then CreateUserLinks,
 * and sets complete. The next click starts the installed program and closes the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using LightTranslate;

public static class InstallerShortcuts
{
    /// <summary>
    /// Creates the folder if needed and writes name.lnk through the WScript.Shell COM object. If
    /// the file is still absent after Save, it throws. The finally block releases both COM objects
    /// whether or not anything failed.
    /// </summary>
    public static void Create(string directory, string name, string target)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, name + ".lnk");
        dynamic shell = null;
        dynamic link = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            link = shell.CreateShortcut(path);
            link.TargetPath = Path.GetFullPath(target);
            link.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(target));
            // The ",0" suffix selects the first icon resource inside the target executable.
            link.IconLocation = Path.GetFullPath(target) + ",0";
            link.Description = name;
            link.Save();
            if (!File.Exists(path)) throw new IOException("快捷方式未保存");
        }
        finally
        {
            if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Each shortcut location is attempted separately, so a failure on the desktop does not skip
    /// the Start menu. Failure messages are joined together, and an empty result means both
    /// shortcuts were created.
    /// </summary>
    public static string CreateUserLinks(string name, string target)
    {
        string failures = "";
        try { Create(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name, target); } catch { failures += "桌面快捷方式创建失败。"; }
        try { Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "轻译"), name, target); } catch { failures += "开始菜单快捷方式创建失败。"; }
        return failures;
    }
}

namespace LightTranslate
{
    public static class AppVersion
    {
        public const string Number = "0.7.0";
        public const string Display = "0.7";
    }
}

public class OnlineInstaller : Form
{
    /// <summary>
    /// This one path is shared by the read-only text box, the open-folder button, extraction and
    /// launching.
    /// </summary>
    private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QingyiOnline");
    private Label status;
    private Button install;
    private Button open;
    /// <summary>
    /// Becomes true only after Extract succeeds. After that, the install button launches the
    /// program instead of installing it.
    /// </summary>
    private bool complete;

    public OnlineInstaller()
    {
        Text = "轻译联网版 · 安装";
        ClientSize = new Size(560, 330);
        Font = new Font("Microsoft YaHei UI", 10);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        TextBox path = new TextBox { Text = root, ReadOnly = true, Left = 24, Top = 142, Width = 510 };
        Label title = new Label { Text = "安装轻译联网版 0.7", Left = 24, Top = 24, Width = 500, Height = 40, Font = new Font(Font.FontFamily, 18, FontStyle.Bold) };
        Label copy = new Label { Text = "安装后创建桌面和开始菜单图标。\n首次使用需注册轻译账号并连接，无需填写 API Key。", Left = 24, Top = 78, Width = 510, Height = 55 };
        status = new Label { Text = "仅安装到当前 Windows 用户。保留已有账号设置，不设置开机自启。", Left = 24, Top = 183, Width = 510, Height = 62 };
        install = new Button { Text = "安装", Left = 385, Top = 267, Width = 150, Height = 38 };
        open = new Button { Text = "打开安装文件夹", Left = 24, Top = 267, Width = 170, Height = 38, Visible = false };
        Controls.Add(title); Controls.Add(copy); Controls.Add(path); Controls.Add(status); Controls.Add(install); Controls.Add(open);
        install.Click += (s, e) => InstallOrLaunch();
        open.Click += (s, e) => { ProcessStartInfo info = new ProcessStartInfo(root); info.UseShellExecute = true; Process.Start(info); };
    }

    /// <summary>
    /// Each resource is first copied to "&lt;name&gt;.installing" and only then replaces or becomes
    /// the target. An existing file is therefore swapped only after a full copy. A missing resource
    /// throws, but resources written earlier in the loop are kept.
    /// </summary>
    public static void Extract(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (string resource in new[] { "QingyiOnline.exe", "轻译联网.ico", "使用说明.txt" })
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (input == null) throw new IOException("安装资源不完整");
                string target = Path.Combine(directory, resource);
                string staged = target + ".installing";
                try
                {
                    using (FileStream output = File.Create(staged)) input.CopyTo(output);
                    // A null backup name means File.Replace keeps no copy of the old file.
                    if (File.Exists(target)) File.Replace(staged, target, null);
                    else File.Move(staged, target);
                }
                finally { if (File.Exists(staged)) File.Delete(staged); }
            }
        }
    }

    private void InstallOrLaunch()
    {
        try
        {
            if (complete) { ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "QingyiOnline.exe")); info.UseShellExecute = true; info.WorkingDirectory = root; Process.Start(info); Close(); return; }
            install.Enabled = false;
            string target = Path.Combine(root, "QingyiOnline.exe");
            // A process blocks installation only if its main module path matches the install
            // target. The IOException is not caught by the Win32Exception handler, so it reaches
            // the outer catch and is shown in the status label.
            foreach (Process process in Process.GetProcessesByName("QingyiOnline"))
            {
                using (process)
                {
                    try { if (process.MainModule.FileName.Equals(target, StringComparison.OrdinalIgnoreCase)) throw new IOException("请先从托盘退出正在运行的轻译联网版，再点击安装。"); }
                    catch (Win32Exception) { }
                }
            }
            Extract(root);
            string links = InstallerShortcuts.CreateUserLinks("轻译联网版", target);
            // Shortcut failures do not undo a successful extraction. They only change the status
            // text, which then suggests repairing by running the installer again.
            complete = true;
            open.Visible = true;
            install.Text = "启动轻译";
            status.Text = links.Length == 0 ? "安装完成：已创建桌面和开始菜单图标。点击“启动轻译”开始使用。" : "程序已安装。" + links + " 可打开安装文件夹启动或再次运行安装程序修复。";
        }
        catch (Exception ex) { status.Text = "安装未完成：" + ex.Message; }
        finally { install.Enabled = true; }
    }

    /// <summary>
    /// Windows Forms and the WScript.Shell COM object both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new OnlineInstaller());
    }
}
