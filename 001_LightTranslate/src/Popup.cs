/*
 * The translation window: the selected text above, its translation below, a status line, the run
 * and settings buttons. It keeps the word pairs of the current answer and paints a pair in both
 * boxes; the user's own selections are handed to App, the popup's own ones never are.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LightTranslate
{
 public class Popup : Form
 {
  public static Color HighlightBack = Color.FromArgb(255, 230, 140);
  public RichTextBox Source, Target;
  public Label Status;
  public Button Run;
  public Action TranslateRequested;
  /// <summary>
  /// TargetSelected gets the selected text, its start and its length; SourceSelected gets only the
  /// start and length.
  /// </summary>
  public Action<string, int, int> TargetSelected;
  public Action<int, int> SourceSelected;
  public bool SourceIsChinese { get; private set; }
  /// <summary>
  /// These are the word spans of the current answer, built by Engine.Align in Render and emptied by
  /// Reset. TryKnownTarget and TryKnownSource search them.
  /// </summary>
  List<Span> pairs = new List<Span>();
  /// <summary>
  /// This flag is true while the popup sets text or selection itself. Later checks it when the
  /// event fires, so those changes never reach SourceSelected or TargetSelected.
  /// </summary>
  bool painting;
  /// <summary>
  /// Setting Lookups shows the wait cursor while the count is above zero.
  /// </summary>
  int lookups;
  public Popup(Action settings)
  {
   Text = "轻译"; FormBorderStyle = FormBorderStyle.SizableToolWindow; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
   Font = new Font("Microsoft YaHei UI", 10F); ClientSize = new Size(Ui.S(460), Ui.S(330)); BackColor = Color.White;
   Source = Box(); Target = Box();
   Status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
   Run = new Button { Text = "译", Dock = DockStyle.Right, Width = Ui.S(52) };
   var gear = new Button { Text = "设置", Dock = DockStyle.Right, Width = Ui.S(60) };
   Run.Click += delegate { if (TranslateRequested != null) TranslateRequested(); };
   gear.Click += delegate { settings(); };
   var bar = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(44), Padding = new Padding(Ui.S(4)) };
   bar.Controls.Add(Status); bar.Controls.Add(gear); bar.Controls.Add(Run);
   var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = Ui.S(6) };
   split.Panel1.Controls.Add(Source); split.Panel2.Controls.Add(Target);
   Controls.Add(split); Controls.Add(bar);
   // Handled once the selection has settled: Mono raises the event before the new length is set.
   Source.SelectionChanged += delegate { Later(delegate { if (Picked(Source) && SourceSelected != null) SourceSelected(Source.SelectionStart, Source.SelectionLength); }); };
   Target.SelectionChanged += delegate { Later(delegate { if (Picked(Target) && TargetSelected != null) TargetSelected(Target.SelectedText, Target.SelectionStart, Target.SelectionLength); }); };
  }
  /// <summary>
  /// The flag is read when the event fires, and the handler runs afterwards through BeginInvoke.
  /// Before the handle exists, BeginInvoke cannot be used, so events are dropped.
  /// </summary>
  void Later(Action picked) { if (!painting && IsHandleCreated) BeginInvoke(picked); }
  RichTextBox Box() { return new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("Microsoft YaHei UI", 11F) }; }
  // A selection by the user clears earlier highlights; the popup's own selections are ignored.
  bool Picked(RichTextBox box)
  {
   // A caret move with nothing selected is not a pick.
   if (box.SelectionLength == 0) return false;
   int start = box.SelectionStart, length = box.SelectionLength;
   // Start and length are saved first because Clear moves the selection. Mark then reselects the
   // user's range with the plain background.
   Clear(); Mark(box, start, length, box.BackColor);
   return true;
  }
  public void SetDirection(bool chinese) { SourceIsChinese = chinese; }
  public int Lookups { get { return lookups; } set { lookups = value; UseWaitCursor = value > 0; } }
  public void Reset(string source)
  {
   // Guarding the text assignment keeps the selection events that it raises from being taken as
   // user picks.
   painting = true;
   try { Source.Text = source; Target.Text = ""; }
   finally { painting = false; }
   Clear();
   // With no pairs, TryKnownTarget and TryKnownSource return false until Render runs.
   pairs = new List<Span>();
   Status.Text = "点击“译”联网翻译；译文出来后选中词语可查看对应。";
  }
  public void Place(Point point)
  {
   var area = Screen.FromPoint(point).WorkingArea;
   // The popup sits 12 and 18 scaled pixels right of and below the point, clamped to the working
   // area. At 96 DPI, a point at X 1900 on a 1920 wide area with width 460 gives min(1912, 1460) =
   // 1460. When the popup is wider than the area, the Max keeps its left edge on screen.
   Location = new Point(Math.Max(area.Left, Math.Min(point.X + Ui.S(12), area.Right - Width)), Math.Max(area.Top, Math.Min(point.Y + Ui.S(18), area.Bottom - Height)));
  }
  public void Render(Answer answer)
  {
   painting = true;
   try { Target.Text = answer.translation ?? ""; }
   finally { painting = false; }
   Clear();
   // Alignment runs against the source text that Reset set.
   pairs = Engine.Align(Source.Text, answer);
   Status.Text = string.IsNullOrEmpty(answer.note) ? "选中原文或译文中的词语，查看对应。" : answer.note;
   Run.Enabled = true;
  }
  public bool TryKnownTarget(string chinese)
  {
   // Only a pair whose target span equals the current selection exactly is found. Its text must
   // also equal the argument.
   var pair = pairs.Find(p => p.T == Target.SelectionStart && p.TL == Target.SelectionLength && Target.SelectedText == chinese);
   if (pair == null) return false;
   Exact(pair); return true;
  }
  public bool TryKnownSource(int start, int length)
  {
   // A partial selection, such as four letters of a nine-letter word, finds no pair, and the call
   // returns false.
   var pair = pairs.Find(p => p.S == start && p.SL == length);
   if (pair == null) return false;
   Exact(pair); return true;
  }
  public void Exact(Span span)
  {
   Clear();
   Mark(Source, span.S, span.SL, HighlightBack);
   Mark(Target, span.T, span.TL, HighlightBack);
   // Each box is left with its pair's span selected and highlighted.
   Status.Text = "“" + Source.Text.Substring(span.S, span.SL) + "” ↔ “" + Target.Text.Substring(span.T, span.TL) + "”";
  }
  public void Refine(string english, int start, int length)
  {
   Clear();
   // Every place where the English text occurs in the source is highlighted, each for the length
   // of that text.
   foreach (int at in Engine.Locations(Source.Text, english)) Mark(Source, at, english.Length, HighlightBack);
   Mark(Target, start, length, HighlightBack);
  }
  void Clear()
  {
   // The whole text of each box is repainted with its own background.
   Mark(Source, 0, Source.TextLength, Source.BackColor);
   Mark(Target, 0, Target.TextLength, Target.BackColor);
   // Both selections then collapse to the start, so nothing stays selected.
   Mark(Source, 0, 0, Source.BackColor); Mark(Target, 0, 0, Target.BackColor);
  }
  // Paints a span and leaves it selected.
  void Mark(RichTextBox box, int start, int length, Color color)
  {
   painting = true;
   try { box.Select(start, length); box.SelectionBackColor = color; }
   finally { painting = false; }
  }
 }
}
