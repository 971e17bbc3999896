/*
 * Tests of the tray helper's own classes, run under Mono and Xvfb by tests/run, which points
 * Program.DataDir at a temporary folder through XDG_DATA_HOME.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CodexOfficialUsage;
using Xunit;

public class AppTests
{
    static T Private<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }

    [Fact]
    public void SelfTestExitsZero()
    {
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --self-test") { UseShellExecute = false }))
        {
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
    }

    [Fact]
    public void SettingsReadBackAndDamagedFileReadsAsNull()
    {
        Directory.CreateDirectory(Program.DataDir);
        new Settings { Url = "https://portal.test", Key = "sk-secret", SimulateCpa = true }.Save();
        string text = File.ReadAllText(Path.Combine(Program.DataDir, "settings.json"));
        Assert.DoesNotContain("sk-secret", text);
        var read = Settings.Read();
        Assert.Equal("https://portal.test", read.Url);
        Assert.Equal("sk-secret", read.Key);
        Assert.True(read.SimulateCpa);
        File.WriteAllText(Path.Combine(Program.DataDir, "settings.json"), text.Replace("encryptedKey\":\"", "encryptedKey\":\"x"));
        Assert.Null(Settings.Read());
    }

    [Fact]
    public void SetupFormChecksInputIgnoresStaleRepliesAndSaves()
    {
        Directory.CreateDirectory(Program.DataDir);
        File.Delete(Path.Combine(Program.DataDir, "settings.json"));
        using (var form = new SetupForm(new Worker(), null))
        {
            form.Show();
            var boxes = form.Controls.OfType<TextBox>().ToArray();
            var consent = form.Controls.OfType<CheckBox>().First();
            var save = form.Controls.OfType<Button>().Single();
            var status = Private<Label>(form, "status");
            form.OnDetectedMode(new Dictionary<string, object> { { "mode", "official" } });
            Action<string, string, bool> attempt = (url, key, agreed) => { boxes[0].Text = url; boxes[1].Text = key; consent.Checked = agreed; status.Text = ""; save.PerformClick(); };
            attempt("http://portal.test", "sk", true);
            Assert.Contains("HTTPS", status.Text);
            attempt("https://portal.test", " ", true);
            Assert.Contains("API Key", status.Text);
            attempt("https://portal.test", "sk", false);
            Assert.Contains("API Key", status.Text);
            Assert.True(save.Enabled);

            attempt("https://portal.test/", "sk", true);
            Assert.False(save.Enabled);
            string first = Private<string>(form, "validationId");
            form.OnValidation(new Dictionary<string, object> { { "requestId", "other" }, { "ok", true } });
            Assert.False(save.Enabled);
            typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Private<System.Windows.Forms.Timer>(form, "timeout"), new object[] { EventArgs.Empty });
            form.OnValidation(new Dictionary<string, object> { { "requestId", first }, { "ok", true } });
            Assert.Null(form.Result);
            Assert.Contains("超时", status.Text);

            save.PerformClick();
            form.OnValidation(new Dictionary<string, object> { { "requestId", Private<string>(form, "validationId") }, { "ok", true }, { "official", true } });
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal("https://portal.test", Settings.Read().Url);
            Assert.False(form.ResultRebind);
        }
    }

    [Fact]
    public void FloatFormShowsSnapshotAndExpandsModelRows()
    {
        using (var popup = new FloatForm { DetailOnly = true })
        {
            int changes = 0;
            popup.ViewChanged += delegate { changes++; };
            popup.UpdateData(new Dictionary<string, object> { { "mode", "cpa" }, { "status", "running" }, { "budget", null }, { "used", 3.456 }, { "remaining", null }, { "models", new ArrayList { new Dictionary<string, object> { { "model", "gpt-5" }, { "requests", 2 }, { "inputTokens", 1500 }, { "cachedInputTokens", 500 }, { "outputTokens", 70 }, { "cost", 0.5 } } } } });
            popup.OpenDetails();
            var texts = popup.Rows.Select(r => r.Text).ToList();
            Assert.Contains("已用：$3.46", texts);
            Assert.Contains("预算：不限", texts);
            Assert.DoesNotContain(texts, t => t.StartsWith("本机"));
            var row = popup.Rows.Single(r => r.Text.Contains("gpt-5"));
            Click(popup, row.Bounds);
            Assert.Equal(new[] { "gpt-5" }, popup.ExpandedModels);
            Assert.Contains(popup.Rows, r => r.Text.Contains("输入 1500 · 缓存 500 · 输出 70"));
            Assert.Equal(1, changes);

            popup.ApplyViewPreferences(new Dictionary<string, object> { { "detailsExpanded", false }, { "expandedModels", new ArrayList() } });
            Assert.Equal(1, changes);
            Assert.Empty(popup.ExpandedModels);
            Assert.DoesNotContain(popup.Rows, r => r.Text.Contains("gpt-5"));
        }
    }

    static void Click(Control control, Rectangle bounds)
    {
        var args = new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 2, bounds.Y + 2, 0);
        foreach (var name in new[] { "OnMouseDown", "OnMouseUp" }) typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
    }
}
