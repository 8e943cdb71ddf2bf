using System;
using Xunit;

namespace ClassSpeaker.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void PairingChecksInputAndSavesTheRoom()
        {
            using (Receiver r = new Receiver())
            {
                r.Pair(r.Origin + "/api", r.Bench.Code);
                Assert.Equal("请填写完整工作台地址，例如 http://127.0.0.1:4187", r.Status);
                r.Pair(r.Origin, "12345");
                Assert.Equal("请输入六位数字连接码", r.Status);
                r.Pair(r.Origin, ((int.Parse(r.Bench.Code) + 1) % 1000000).ToString("000000"));
                r.WaitFor(() => r.Status == "连接码错误");
                r.Paired();
                Settings saved = r.Saved;
                Assert.NotEmpty(saved.token);
                Assert.Equal("三年二班", saved.room);
                Assert.Equal(r.Origin, saved.origin);
            }
        }

        [Fact]
        public void BoardArrivesByEventAndByHeartbeatUntilTheSessionIsReplaced()
        {
            using (Receiver r = new Receiver())
            {
                r.Field<System.Windows.Forms.Timer>("heartbeat").Interval = 300;
                r.Paired();
                r.Bench.Send("board", "{\"enabled\":false,\"title\":\"周五大扫除\"}");
                r.WaitFor(() => r.Saved.boardData.title == "周五大扫除");
                SetBoardWithoutEvent(r, "明天春游");
                r.WaitFor(() => r.Saved.boardData.title == "明天春游");
                r.Bench.Send("session-replaced", "{}");
                r.WaitFor(() => r.Status == "其他接收端已连接，请保留一个接收端");
                SetBoardWithoutEvent(r, "下周考试");
                DateTime until = DateTime.UtcNow.AddSeconds(2);
                while (DateTime.UtcNow < until) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Equal("其他接收端已连接，请保留一个接收端", r.Status);
                Assert.Equal("明天春游", r.Saved.boardData.title);
                r.Paired();
                SetBoardWithoutEvent(r, "期末复习");
                r.WaitFor(() => r.Saved.boardData.title == "期末复习");
            }
        }

        static void SetBoardWithoutEvent(Receiver r, string title)
        {
            typeof(Workbench).GetField("board", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(r.Bench, new System.Collections.Generic.Dictionary<string, object> { { "enabled", false }, { "title", title } });
        }

        [Fact]
        public void UnpairedForgetsTheToken()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Bench.Send("unpaired", "{}");
                r.WaitFor(() => r.Status == "工作台已解绑，请重新配对");
                Assert.Equal("", r.Saved.token);
            }
        }
    }
}
