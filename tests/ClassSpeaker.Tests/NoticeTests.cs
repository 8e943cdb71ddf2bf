using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ClassSpeaker.Tests
{
    public class NoticeTests
    {
        static void ClickConfirm(Overlay overlay) { overlay.Controls.OfType<Button>().Single(b => b.Text == "已收到，关闭通知").PerformClick(); }

        [Fact]
        public void SpokenNoticeClosesItselfAfterSpeech()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Notice("spoken", "\"voice\":true,\"afterSpeech\":\"close\"");
                r.WaitFor(() => r.Overlays.Length == 1);
                r.WaitFor(() => r.Receipts("spoken").Contains("completed") && r.Overlays.Length == 0);
                Assert.Equal(new[] { "received", "displayed", "completed" }, r.Receipts("spoken"));
            }
        }

        [Fact]
        public void SilentNoticeStaysUntilConfirmed()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Notice("silent", "\"voice\":false,\"duration\":0");
                r.WaitFor(() => r.Receipts("silent").Contains("completed"));
                Assert.Single(r.Overlays);
                ClickConfirm(r.Overlays[0]);
                r.WaitFor(() => r.Receipts("silent").Contains("confirmed"));
                Assert.Empty(r.Overlays);
            }
        }

        [Fact]
        public void ArrivalRules()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Notice("first", "\"voice\":false,\"duration\":0");
                r.WaitFor(() => r.Receipts("first").Contains("displayed"));
                r.Notice("second", "\"voice\":false,\"duration\":30");
                r.WaitFor(() => r.Receipts("second").Contains("displayed"));
                Assert.Equal("second", r.Bench.Receipts.Single(x => (string)x["noticeId"] == "first" && (string)x["status"] == "superseded")["replacementId"]);
                Assert.Single(r.Overlays);

                r.Notice("queued", "\"voice\":false,\"duration\":0,\"arrivalPolicy\":\"queue\"");
                r.Notice("later", "\"voice\":false,\"duration\":0,\"arrivalPolicy\":\"queue\"");
                r.WaitFor(() => r.Receipts("later").Contains("received"));
                r.Bench.Send("cancel", "{\"noticeIds\":[\"queued\"]}");
                r.WaitFor(() => r.Receipts("queued").Contains("closed"));
                Assert.DoesNotContain("displayed", r.Receipts("later"));
                ClickConfirm(r.Overlays.Single());
                r.WaitFor(() => r.Receipts("later").Contains("completed"));
                Assert.Contains("confirmed", r.Receipts("second"));
                Assert.Equal(new[] { "received", "closed" }, r.Receipts("queued"));

                r.Notice("later", "\"voice\":false,\"duration\":0");
                r.Notice("old", "\"voice\":false,\"duration\":0,\"expiresAt\":1000");
                r.WaitFor(() => r.Receipts("old").Contains("expired"));
                Assert.Equal(new[] { "expired" }, r.Receipts("old"));
                Assert.Equal(new[] { "received", "displayed", "completed" }, r.Receipts("later"));
                Assert.Single(r.Overlays);
            }
        }

        [Fact]
        public void ImageNoticeShowsTheImageOrSaysItFailed()
        {
            using (Receiver r = new Receiver())
            {
                using (Bitmap picture = new Bitmap(40, 30)) picture.Save(Path.Combine(r.Dir, "pic.png"));
                r.Paired();
                r.Notice("picture", "\"type\":\"image\",\"imageUrl\":\"/pic.png\",\"voice\":false,\"duration\":0");
                r.WaitFor(() => r.Receipts("picture").Contains("displayed"));
                Assert.NotNull(typeof(Overlay).GetField("image", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(r.Overlays.Single()));
                r.Notice("missing", "\"type\":\"image\",\"imageUrl\":\"/missing.png\",\"voice\":false,\"duration\":0");
                r.WaitFor(() => r.Receipts("missing").Contains("displayed"));
                Assert.Equal("图片加载失败，请检查工作台连接", r.Overlays.Single().AccessibleName);
                Assert.Contains(r.Bench.Receipts, x => (string)x["noticeId"] == "missing" && (string)x["speechError"] == "图片加载失败");
            }
        }

        [Fact]
        public void ReceiptsAreKeptUntilTheWorkbenchAnswers()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Notice("offline", "\"voice\":false,\"duration\":0");
                r.WaitFor(() => r.Receipts("offline").Contains("completed") && r.Saved.pending.Count == 0);
                r.Bench.Stop();
                ClickConfirm(r.Overlays.Single());
                r.WaitFor(() => r.Field<Label>("sync").Text == "1 条回执待同步，网络恢复后自动补传");
                Assert.Equal("confirmed", r.Saved.pending.Single().status);
                r.Bench.Start();
                r.WaitFor(() => r.Receipts("offline").Contains("confirmed"), 15);
                r.WaitFor(() => r.Saved.pending.Count == 0);
            }
        }

        [Fact]
        public void TestButtonShowsAndSpeaksWithoutReceipts()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Click("测试画面与声音");
                r.WaitFor(() => r.Overlays.Length == 1);
                Assert.Equal("教室连接测试，通知已清晰显示。", r.Overlays[0].AccessibleName);
                r.WaitFor(() => r.Overlays.Length == 0);
                Assert.Empty(r.Bench.Receipts);
                Assert.Empty(r.Saved.pending);
            }
        }

        [Fact]
        public void ResetForgetsThePairing()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Click("重新配置");
                Settings saved = r.Saved;
                Assert.Equal(new[] { "", "", "", "http://127.0.0.1:4187" }, new[] { saved.token, saved.deviceId, saved.room, saved.origin });
                Assert.Equal("http://127.0.0.1:4187", r.Field<TextBox>("address").Text);
            }
        }
    }
}
