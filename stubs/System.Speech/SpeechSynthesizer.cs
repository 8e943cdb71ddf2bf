// Stand-in for Windows' speech engine (System.Speech), which Mono does not have; built off Windows only.
// It "speaks" by writing the text to standard output and ends each prompt after a pause that grows with the text.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
    /// <summary>
    /// Each prompt stays in a shared pending list until End removes it, so SpeakCompleted fires
    /// once per prompt, whether its timer runs out or it is cancelled first.
    /// </summary>
    public class Prompt { }
    public class VoiceInfo { public string Name { get; internal set; } }
    public class InstalledVoice { public bool Enabled { get; internal set; } public VoiceInfo VoiceInfo { get; internal set; } }
    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Prompt prompt, bool cancelled) : base(null, cancelled, null) { Prompt = prompt; }
        public Prompt Prompt { get; private set; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private const string Voice = "Console Voice";
        private readonly List<Prompt> pending = new List<Prompt>();
        /// <summary>
        /// Any value is accepted here, unlike System.Speech, which throws outside -10 to 10.
        /// </summary>
        public int Rate { get; set; }
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return new List<InstalledVoice> { new InstalledVoice { Enabled = true, VoiceInfo = new VoiceInfo { Name = Voice } } }.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            if (name != Voice) throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", "name");
        }

        public Prompt SpeakAsync(string text)
        {
            Prompt prompt = new Prompt();
            lock (pending) pending.Add(prompt);
            Console.WriteLine(text);
            Task.Delay((int)(Math.Max(200, text.Length * 60) * (20 - Rate) / 20.0)).ContinueWith(delegate { End(prompt, false); });
            return prompt;
        }

        public void SpeakAsyncCancelAll()
        {
            Prompt[] all;
            lock (pending) all = pending.ToArray();
            foreach (Prompt prompt in all) End(prompt, true);
        }

        private void End(Prompt prompt, bool cancelled)
        {
            lock (pending) if (!pending.Remove(prompt)) return;
            EventHandler<SpeakCompletedEventArgs> handler = SpeakCompleted;
            if (handler != null) handler(this, new SpeakCompletedEventArgs(prompt, cancelled));
        }

        public void Dispose() { SpeakAsyncCancelAll(); }
    }
}
