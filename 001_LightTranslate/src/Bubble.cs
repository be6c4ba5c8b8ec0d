/*
 * The small "译" face shown beside the pointer after a capture; it never takes the focus from the
 * program that holds the selection, and a click runs the action App gives it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LightTranslate
{
 public class Bubble : Form
 {
  public Bubble(Action click)
  {
   FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
   Size = new Size(Ui.S(32), Ui.S(32)); BackColor = Color.FromArgb(37, 99, 235);
   var face = new Label { Text = "译", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold), Cursor = Cursors.Hand };
   face.Click += delegate { click(); };
   Controls.Add(face);
  }
  protected override bool ShowWithoutActivation { get { return true; } }
  // WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
  protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08 | 0x80 | 0x08000000; return p; } }
 }
}
