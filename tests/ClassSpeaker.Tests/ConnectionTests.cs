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
        public void BoardArrivesByEventAndByHeartbeat()
        {
            using (Receiver r = new Receiver())
            {
                r.Paired();
                r.Bench.Send("board", "{\"enabled\":false,\"title\":\"周五大扫除\"}");
                r.WaitFor(() => r.Saved.boardData.title == "周五大扫除");
                r.Bench.Send("session-replaced", "{}");
                r.WaitFor(() => r.Status == "其他接收端已连接，请保留一个接收端");
                r.Bench.Send("board", "{\"enabled\":false,\"title\":\"明天春游\"}");
                r.WaitFor(() => r.Saved.boardData.title == "明天春游", 15);
            }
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
