/*
 * Builds the account and options dialog in code and wires its buttons to the account endpoints,
 * the shared result cache and the saved Config. Connecting trades a pasted code for a token, saves
 * it, clears cached results and then runs the same quota load the refresh button uses. Checkbox
 * choices reach Config only when Save passes its check, and closing any other way discards them.
 * The excluded-apps list is saved as soon as its editor reports a change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LightTranslate
{
 public class Settings : Form
 {
  public Settings(Config c)
  {
   Text = "轻译联网版 0.7 · 账号与额度";
   ClientSize = new Size(610, 592); Font = new Font("Microsoft YaHei UI", 10F);
   StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
   // Shows the stored id until a successful load replaces it with the id from the server.
   var account = Label(string.IsNullOrEmpty(c.AccountId) ? "尚未连接账号，无需申请 API Key" : "用户编号：" + c.AccountId, 20, 28);
   var open = Button("打开官网登录 / 获取连接码", 22, 54, 280); open.Click += delegate { Open("/account"); };
   var recharge = Button("微信联系作者充值", 320, 54, 265); recharge.Click += delegate { Open("/recharge"); };
   Label("先在官网注册 / 登录轻译账号，生成连接码并粘贴到下方", 103, 25);
   var code = new TextBox { Left = 22, Top = 132, Width = 422, UseSystemPasswordChar = true }; Controls.Add(code);
   var connect = Button("连接账号", 456, 128, 129);
   var status = Label("连接后点击“刷新额度”查看余额。", 180, 62);
   var refresh = Button("刷新额度", 22, 248, 130);
   var logout = Button("退出本机账号", 166, 248, 150);
   var consent = new CheckBox { Text = "同意将所选文字及附近上下文发送至轻译服务器和 DeepSeek", Left = 22, Top = 300, Width = 565, Height = 30, Checked = c.UploadConsent }; Controls.Add(consent);
   var auto = new CheckBox { Text = "划词后自动翻译（默认关闭，点击“译”才发送）", Left = 22, Top = 336, Width = 565, Height = 28, Checked = c.AutoTranslate }; Controls.Add(auto);
   var privacy = new CheckBox { Text = "隐私模式：只发送选中文字，不发送附近上下文（译文可能略差）", Left = 22, Top = 370, Width = 565, Height = 28, Checked = c.PrivacyMode }; Controls.Add(privacy);
   var updates = new CheckBox { Text = "启动时检查新版本（只读取官网版本号，不发送文字）", Left = 22, Top = 402, Width = 565, Height = 28, Checked = c.CheckUpdates }; Controls.Add(updates);
   Label("七天限额试用后按原文字符扣额度；每次最多 1,000 字符，上下文最多 1,600 字符。\n最多 1,000 条内存缓存，退出或手动清空时删除；缓存命中不扣费。\n初次词语对应包含在内，额外定位每天最多 200 次。连接凭据在本机加密保存。", 440, 84);
   var apps = Button("不取词的应用…", 22, 537, 170);
   apps.Click += delegate { try { if (AppFilter.Edit(this, c.ExcludedApps, null)) c.Save(); } catch (Exception ex) { MessageBox.Show(ex.Message, "设置未保存"); } };
   var ok = Button("保存", 465, 537, 120);
   // Refresh stays disabled during the request, so repeated clicks cannot start overlapping loads;
   // every failure ends up as the status text.
   Func<Task> load = async delegate {
    refresh.Enabled = false;
    try { var s = new JavaScriptSerializer(); var d = s.Deserialize<Dictionary<string, Object>>(await CloudTransport.Http(c, "/api/app/me", null, CancellationToken.None)); account.Text = "用户编号：" + d["id"];
     // The unlimited flag is optional; without it the reply must hold available, trialActive and
     // translationUsed as expected, or the lookup or cast throws and the catch shows the message.
     status.Text = d.ContainsKey("unlimited") && (bool)d["unlimited"] ? "作者账号：不限额（不扣字符，不受试用和每日次数限制）" : "剩余付费额度：" + d["available"] + " 字符\n" + ((bool)d["trialActive"] ? "七天试用：今日已翻译 " + d["translationUsed"] + " / 100 次" : "试用已结束，成功翻译后按原文字符扣除。"); }
    catch (Exception ex) { status.Text = ex.Message; }
    finally { refresh.Enabled = true; }
   };
   refresh.Click += async delegate { await load(); };
   connect.Click += async delegate {
    // The code must be exactly 64 characters after trimming; it is sent with a fresh Config rather
    // than c, and the token and id are saved before the cache is cleared and the quota reloaded.
    try { connect.Enabled = false; var raw = code.Text.Trim(); if (raw.Length != 64) throw new Exception("请粘贴完整的一次性连接码。"); var s = new JavaScriptSerializer(); var d = s.Deserialize<Dictionary<string, Object>>(await CloudTransport.Http(new Config(), "/api/app/connect", new { code = raw }, CancellationToken.None)); c.SetToken((string)d["token"]); c.AccountId = (string)d["account"]; c.Save(); CloudTransport.Cache.Clear(); code.Clear(); await load(); }
    catch (Exception ex) { status.Text = ex.Message; }
    finally { connect.Enabled = true; }
   };
   // Only this machine's token and id are cleared; the cache is emptied so results fetched under
   // the old account are not reused.
   logout.Click += delegate { c.SetToken(""); c.AccountId = ""; c.Save(); CloudTransport.Cache.Clear(); account.Text = "已退出本机账号"; status.Text = "其他电脑如需退出，请在官网点击“退出所有电脑”。"; };
   ok.Click += delegate {
    // Auto-translate without consent is refused before anything is assigned, so the dialog stays
    // open and Config keeps its earlier values.
    try { if (auto.Checked && !consent.Checked) throw new Exception("自动翻译需要先同意发送文字。"); c.UploadConsent = consent.Checked; c.AutoTranslate = auto.Checked; c.PrivacyMode = privacy.Checked; c.CheckUpdates = updates.Checked; c.Save(); Close(); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "设置未保存"); }
   };
  }
  private Label Label(string text, int y, int h) { var l = new Label { Text = text, Left = 22, Top = y, Width = 565, Height = h }; Controls.Add(l); return l; }
  private Button Button(string text, int x, int y, int w) { var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 34 }; Controls.Add(b); return b; }
  private static void Open(string path) { Process.Start(new ProcessStartInfo("https://app-site.example" + path) { UseShellExecute = true }); }
 }
}
