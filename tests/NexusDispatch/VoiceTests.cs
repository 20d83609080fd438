using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NexusDispatch.AI;
using NexusDispatch.Cloud;
using NexusDispatch.GrammarStuff;
using NexusDispatch.Handlers;
using NexusDispatch.Voip;
using Xunit;

namespace Tests.NexusDispatch
{
    [Collection("servers")]
    public class VoiceTests : IClassFixture<NexusFixture>
    {
        /// <summary>0.1 s of 16 kHz mono PCM; the words said are in its LIST/INFO ICMT entry (what the transcription stand-in reads).</summary>
        private static byte[] Wav(string said)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            void Tag(string t) => w.Write(Encoding.ASCII.GetBytes(t));
            var c = Encoding.UTF8.GetBytes(said + "\0");
            int pad = c.Length & 1, pcm = 3200;
            Tag("RIFF"); w.Write(4 + 24 + 20 + c.Length + pad + 8 + pcm); Tag("WAVE");
            Tag("fmt "); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
            Tag("LIST"); w.Write(12 + c.Length + pad); Tag("INFO"); Tag("ICMT"); w.Write(c.Length); w.Write(c); if (pad == 1) w.Write((byte)0);
            Tag("data"); w.Write(pcm);
            for (int i = 0; i < pcm / 2; i++) w.Write((short)(3000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)));
            return ms.ToArray();
        }

        /// <summary>Hands the WAV to a pipeline built as SpeechHandler builds it, with the user's key set; waits for the outcome line.</summary>
        private static string Transmit(string key, string said, params string[] outcome)
        {
            string old = ConfigHandler.WhisperApiKey;
            ConfigHandler.WhisperApiKey = key;
            try
            {
                new DispatchPipeline(ActionRegistry.All().Select(p => p.Key).ToList()).OnPttCaptured(Wav(said));
                return Lines.WaitFor(8000, outcome);
            }
            finally { ConfigHandler.WhisperApiKey = old; }
        }

        #region Jobs
        [Fact]
        public void TransmissionIsTranscribedThenStopsAtTheLicenceCheck()
        {
            Lines.Clear();
            Assert.NotNull(Transmit("user-groq-key", "1-Lincoln-18 code 4", "[notify]", "Not activated", "NexusActivate <code>"));
            Assert.Contains(Lines.All, l => l.Contains("Transcript: \"1-Lincoln-18 code 4\""));
            Assert.DoesNotContain(Lines.All, l => l.Contains("firing action event"));
            Assert.False(NexusAuth.HasToken);
        }

        [Theory]
        [InlineData("http://127.0.0.1:18081", "ABCD-1234-EFGH", "Activation code not recognised")]
        [InlineData("http://127.0.0.1:1", "ABCD-1234-EFGH", "activation server unreachable")]
        [InlineData("http://127.0.0.1:18081", "  ", "usage: NexusActivate <code>")]
        public void ActivationIsRefused(string server, string code, string why)
        {
            string old = ConfigHandler.ActivationServer;
            ConfigHandler.ActivationServer = server;
            try
            {
                Lines.Clear();
                NexusAuth.NexusActivate(code);
                Assert.NotNull(Lines.WaitFor(5000, why));
                Assert.False(NexusAuth.HasToken);
                Assert.False(NexusAuth.IsEntitled);
            }
            finally { ConfigHandler.ActivationServer = old; }
        }

        [Fact]
        public void TwoClientsOnTheRelayReceiveEachOthersTalkFrames()
        {
            string lobby = "tnd-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var heard = new ConcurrentQueue<string>();
            VoipClient Join(string callsign, bool create)
            {
                var c = new VoipClient(ConfigHandler.VoipServer, null, InstallId.Get(), HardwareId.Value, callsign, "test");
                var welcomed = new ManualResetEventSlim();
                c.OnWelcome += w => welcomed.Set();
                c.OnPeerTalk += (slot, who, on) => heard.Enqueue(callsign + " talk " + who + " " + on);
                c.OnAudio += (slot, seq, data, off, len) => heard.Enqueue(callsign + " audio " + seq + " q" + data[off] + " " + Encoding.ASCII.GetString(data, off + 1, len - 1));
                c.SetDesiredLobby(lobby, create: create, capacity: 4);
                Assert.True(c.ConnectAsync().Result);
                Assert.True(welcomed.Wait(5000));
                return c;
            }
            using (var a = Join("1-ADAM-1", true))
            using (var b = Join("2-BOY-2", false))
            {
                Assert.Equal(a.LobbyId, b.LobbyId);
                a.SendTalkAsync(true).Wait();
                a.SendAudioAsync(7, 3, Encoding.ASCII.GetBytes("from-a"), 6).Wait();
                b.SendTalkAsync(true).Wait();
                b.SendAudioAsync(0x1234, 5, Encoding.ASCII.GetBytes("from-b"), 6).Wait();
                var want = new[] { "2-BOY-2 talk 1-ADAM-1 True", "2-BOY-2 audio 7 q3 from-a", "1-ADAM-1 talk 2-BOY-2 True", "1-ADAM-1 audio 4660 q5 from-b" };
                for (int i = 0; i < 50 && !want.All(heard.Contains); i++) Thread.Sleep(100);
                Assert.Equal(want.OrderBy(x => x), heard.OrderBy(x => x));
            }
        }
        #endregion Jobs

        #region Rules
        [Fact]
        public void WithoutAKeyTheTranscriptionIsRefusedAndTheUserTold()
        {
            Lines.Clear();
            Assert.NotNull(Transmit("", "1-Lincoln-18 code 4", "[subtitle]", "Dispatch unreachable"));
            Assert.NotNull(Lines.WaitFor(2000, "Whisper auth failed", "has no API key"));
            Assert.DoesNotContain(Lines.All, l => l.Contains("Transcript:"));
        }
        #endregion Rules
    }
}
