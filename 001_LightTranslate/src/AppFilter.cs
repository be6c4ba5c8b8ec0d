/*
 * The list of programs whose selections are not read: lookup, toggle, a modal editor, and the
 * process name behind a window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LightTranslate
{
 /// <summary>
 /// Helpers over a caller-owned List&lt;string&gt; of process names. The helpers change that list
 /// in place instead of returning copies.
 /// </summary>
 public static class AppFilter
 {
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
  /// <summary>
  /// A new list is built on each call, so a caller can change the result without affecting later
  /// defaults.
  /// </summary>
  public static List<string> DefaultList() { return new List<string> { "KeePass", "KeePassXC", "1Password", "Bitwarden" }; }
  public static bool Contains(List<string> list, string name)
  {
   // Matching ignores case, so "keepass" finds "KeePass". A null or empty name never matches, even
   // if the list holds an empty entry.
   return !string.IsNullOrEmpty(name) && list.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
  }
  public static bool Toggle(List<string> list, string name)
  {
   // Every entry that matches regardless of case is removed, and the result is false. Only when
   // nothing was removed is the name appended as given, giving true.
   if (list.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) > 0) return false;
   list.Add(name); return true;
  }
  /// <summary>
  /// The current process name is offered as an extra line when it is not listed yet, so saving
  /// without edits adds it. The result is true only when the saved list differs; cancel or no
  /// change leaves the list untouched.
  /// </summary>
  public static bool Edit(IWin32Window owner, List<string> list, string current)
  {
   var lines = new List<string>(list);
   if (!string.IsNullOrEmpty(current) && !Contains(list, current)) lines.Add(current);
   using (var form = new Form { Text = "不取词的应用", ClientSize = new Size(420, 360), Font = new Font("Microsoft YaHei UI", 10F), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, TopMost = owner == null })
   {
    var hint = new Label { Text = "每行一个进程名（不含 .exe），这些应用中的选择不会被读取：", Left = 16, Top = 12, Width = 390, Height = 40 };
    var box = new TextBox { Name = "list", Multiline = true, ScrollBars = ScrollBars.Vertical, Left = 16, Top = 56, Width = 388, Height = 240, Text = string.Join("\r\n", lines) };
    var save = new Button { Name = "save", Text = "保存", Left = 204, Top = 310, Width = 96, Height = 34, DialogResult = DialogResult.OK };
    var cancel = new Button { Text = "取消", Left = 308, Top = 310, Width = 96, Height = 34, DialogResult = DialogResult.Cancel };
    form.Controls.AddRange(new Control[] { hint, box, save, cancel }); form.CancelButton = cancel;
    if (form.ShowDialog(owner) != DialogResult.OK) return false;
    var edited = new List<string>();
    // Lines are trimmed, blanks are dropped, and duplicates that differ only in case keep the
    // first spelling: "KeePass\r\nnotepad\r\nNOTEPAD" gives KeePass, notepad.
    foreach (var line in box.Lines) { var name = line.Trim(); if (name.Length > 0 && !Contains(edited, name)) edited.Add(name); }
    // This comparison is ordinal and follows order, so a reordered or recased list counts as a
    // change.
    if (edited.SequenceEqual(list)) return false;
    list.Clear(); list.AddRange(edited); return true;
   }
  }
  /// <summary>
  /// Returns "" when the window yields no process id or when any step throws, for instance when the
  /// process has already exited.
  /// </summary>
  public static string ProcessName(IntPtr window)
  {
   try
   {
    uint pid; GetWindowThreadProcessId(window, out pid);
    if (pid == 0) return "";
    using (var process = Process.GetProcessById((int)pid)) return process.ProcessName;
   }
   catch { return ""; }
  }
 }
}
