using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassSpeaker.Tests
{
    /// A real ReceiverForm on a temporary data dir, beside a workbench stand-in on a free port, driven as a person would.
    sealed class Receiver : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cs-receiver-" + Guid.NewGuid());
        public readonly Workbench Bench;
        public readonly ReceiverForm Form;
        readonly SynchronizationContext previous = SynchronizationContext.Current;

        public Receiver()
        {
            Bench = new Workbench(0, "三年二班", Dir);
            Bench.Start();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new ReceiverForm(Dir);
            Form.Show();
        }

        public string Origin { get { return "http://127.0.0.1:" + Bench.Port; } }
        public string Status { get { return Field<Label>("status").Text; } }
        public Settings Saved { get { return new Storage(Dir).Load(); } }
        public T Field<T>(string name) { return (T)typeof(ReceiverForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
        public void Click(string text) { Form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick(); }

        public Overlay[] Overlays { get { return Application.OpenForms.OfType<Overlay>().ToArray(); } }
        public string[] Receipts(string id) { return Bench.Receipts.Where(x => (string)x["noticeId"] == id).Select(x => (string)x["status"]).ToArray(); }
        public void Notice(string id, string fields) { Bench.Send("notice", "{\"id\":\"" + id + "\",\"text\":\"通知" + id + "\"," + fields + "}"); }

        public void Pair(string address, string code)
        {
            Field<TextBox>("address").Text = address; Field<TextBox>("code").Text = code;
            Click("连接教室");
        }

        public void Paired()
        {
            Pair(Origin, Bench.Code);
            WaitFor(() => Status == "已连接 · 三年二班");
        }

        public void WaitFor(Func<bool> done, int seconds = 10)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out; status: " + Status);
                Application.DoEvents(); Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Field<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "退出接收端").PerformClick();
            Bench.Stop();
            SynchronizationContext.SetSynchronizationContext(previous);
            Directory.Delete(Dir, true);
        }
    }
}
