/*
 * --ui-preview: pictures of the popup with the offline sample, the bubble and the Settings dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LightTranslate
{
 public static class UiPreview
 {
  [DllImport("user32.dll", SetLastError = true)] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
  /// <summary>
  /// The popup is filled from a fixed sample Answer, so no network is used. The method writes
  /// popup.png, bubble.png and settings.png to the directory, creating it if needed.
  /// </summary>
  public static void Save(string directory)
  {
   Directory.CreateDirectory(directory);
   using (var popup = new Popup(() => { }))
   {
    // Reset comes first because Render aligns the answer against the source text that Reset sets.
    popup.Reset("Tangential component of the magnetic field intensity vector H is continuous.");
    popup.Render(new Answer { translation = "磁场强度矢量 H 的切向分量是连续的。", note = "离线演示（预置译文）：选中“切向”查看 Tangential。",
     alignments = new List<Pair> { new Pair { source = "Tangential", target = "切向" }, new Pair { source = "component", target = "分量" }, new Pair { source = "magnetic field intensity", target = "磁场强度" },
      new Pair { source = "vector", target = "矢量" }, new Pair { source = "H", target = "H" }, new Pair { source = "is continuous", target = "是连续的" } } });
    popup.Place(new Point(Ui.S(40), Ui.S(40)));
    Shot(popup, Path.Combine(directory, "popup.png"));
   }
   using (var bubble = new Bubble(() => { })) { bubble.Location = new Point(Ui.S(40), Ui.S(40)); Shot(bubble, Path.Combine(directory, "bubble.png")); }
   using (var settings = new Settings(new Config())) Shot(settings, Path.Combine(directory, "settings.png"));
  }
  static void Shot(Form form, string path)
  {
   // Messages are pumped around Refresh so the form is laid out and painted before it is captured.
   form.Show(); Application.DoEvents(); form.Refresh(); Application.DoEvents();
   using (var image = new Bitmap(form.Width, form.Height))
   {
    // Flag 2 asks PrintWindow to render the full content. The device context is released in
    // finally, so the Graphics is usable again before Save.
    using (var g = Graphics.FromImage(image)) { IntPtr hdc = g.GetHdc(); try { PrintWindow(form.Handle, hdc, 2); } finally { g.ReleaseHdc(hdc); } }
    image.Save(path);
   }
   // Each form is hidden again; the caller's using block disposes it.
   form.Hide();
  }
 }
}
