/*
 * Drives the Settings form as a user would: connecting with a one-time code, refreshing the quota
 * after one translation, logging out, and saving. Saving with auto-translate on but consent off
 * must raise a dialog and keep the form open with the setting unsaved.
 */
using System.Threading;
using System.Windows.Forms;
using LightTranslate;
using Xunit;

// Settings as the tray and the popup open it, against the service stand-in.
public class SettingsTests
{
    [Fact]
    public void ConnectRefreshLogoutAndSave()
    {
        var config = Support.Fresh();
        using (var settings = new Settings(config))
        {
            settings.Show();
            Button Find(string text) { return Support.Control<Button>(settings, b => b.Text == text); }
            var status = Support.Control<Label>(settings, l => l.Text.StartsWith("连接后"));
            Support.Control<TextBox>(settings, t => true).Text = Support.ConnectCode();
            Find("连接账号").PerformClick();
            // The label is polled because connecting finishes asynchronously. Support.Until pumps
            // messages so that the awaited continuation can update it.
            Assert.True(Support.Until(() => status.Text == "剩余付费额度：0 字符\n七天试用：今日已翻译 0 / 100 次"));
            Assert.Equal(config.AccountId, Config.Load().AccountId);

            config.UploadConsent = true;
            var translation = Engine.Translate(config, new Selection { Text = "magnetic field", Context = "" }, CancellationToken.None);
            Assert.True(Support.Until(() => translation.IsCompleted));
            Find("刷新额度").PerformClick();
            Assert.True(Support.Until(() => status.Text == "剩余付费额度：0 字符\n七天试用：今日已翻译 1 / 100 次"));

            Find("退出本机账号").PerformClick();
            Assert.Equal("", config.Token);
            Assert.Equal("", Config.Load().ProtectedAccountToken);

            var consent = Support.Control<CheckBox>(settings, c => c.Text.StartsWith("同意"));
            consent.Checked = false;
            Support.Control<CheckBox>(settings, c => c.Text.StartsWith("划词后自动翻译")).Checked = true;
            // Support.Dialogs closes the message box raised by the save and returns its text, so
            // the click does not block on the modal dialog.
            Assert.Equal(new[] { "自动翻译需要先同意发送文字。" }, Support.Dialogs(() => Find("保存").PerformClick()));
            Assert.False(config.AutoTranslate);
            Assert.True(settings.Visible);
            consent.Checked = true;
            Find("保存").PerformClick();
            Assert.True(Config.Load().AutoTranslate);
            Assert.False(settings.Visible);
        }
    }
}
