using System;
using System.IO;
using ClassSpeaker;
using Xunit;

namespace ClassSpeaker.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBackAndDefaultsHold()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cs-settings-" + Guid.NewGuid());
            try
            {
                Storage store = new Storage(dir);
                Settings saved = new Settings { token = "test-token", boardWidth = 720, boardLayoutVersion = 2, boardDesktop = false };
                saved.boardData = new BoardData { enabled = true, title = "看板持久化测试", cheerEnabled = true, cheerText = "一起加油", surface = "solid", opacity = 72 };
                saved.pending.Add(new Receipt { noticeId = "n1", status = "confirmed" });
                store.Save(saved);
                store.Save(saved);
                Assert.Equal(Json.Write(saved), Json.Write(store.Load()));
                Assert.True(Json.Read<Settings>("{}").boardVisible);
                Assert.True(Json.Read<Settings>("{}").boardDesktop);
                Assert.False(Json.Read<Settings>("{\"boardDesktop\":false}").boardDesktop);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
