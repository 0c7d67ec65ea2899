/*
 * Drives AvatarService against StandIn.Studio, with the microphone fed from a WAV file named by
 * ZALTETRA_WAVE_INPUT. The constructor installs the avatar, collects every Changed message and
 * points the input at a temporary file. Each test rewrites that file with Record before it starts
 * a check or a session. Results are read from the last message, the Running and Busy flags, and
 * the session's HTTP state endpoint. Dispose stops the service and the studio, deletes the file
 * and clears both environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    /// <summary>
    /// The avatar by voice, through the winmm stand-in's one device playing a WAV file.
    /// </summary>
    public sealed class VoiceTests : IDisposable
    {
        /// <summary>
        /// Must equal the key of the single device that AvatarMicrophone.Devices returns.
        /// </summary>
        private const string Device = "Микрофон стенда (WAV)";
        private readonly StandIn studio = StandIn.Studio("{}");
        private readonly AvatarService avatar;
        private readonly List<string> messages = new List<string>();
        private readonly string wave = Path.GetTempFileName();

        public VoiceTests()
        {
            var config = new AppConfig { ServiceBaseUrl = studio.Url };
            config.Normalize();
            avatar = new AvatarService(config);
            // The install finishes before Changed is subscribed, so messages holds only output
            // from checks and sessions.
            avatar.InstallAsync(CancellationToken.None, false).Wait();
            // Changed can arrive off the test thread, so every read of messages takes the same
            // lock.
            avatar.Changed += (message, error) => { lock (messages) messages.Add(message); };
            Environment.SetEnvironmentVariable("ZALTETRA_WAVE_INPUT", wave);
        }

        public void Dispose()
        {
            avatar.Dispose();
            studio.Dispose();
            File.Delete(wave);
            Environment.SetEnvironmentVariable("ZALTETRA_WAVE_INPUT", null);
            Environment.SetEnvironmentVariable("ZALTETRA_WAVE_FAIL_AFTER", null);
        }

        /// <summary>
        /// A 16-bit mono WAV: a 440 Hz tone of the given amplitude, then silence.
        /// </summary>
        private void Record(double toneSeconds, short amplitude, double silenceSeconds)
        {
            const int rate = 16000;
            // Counts are in samples; for Record(2, 12000, 10), tone is 32000 and total is 192000.
            int tone = (int)(rate * toneSeconds), total = tone + (int)(rate * silenceSeconds);
            using (var writer = new BinaryWriter(File.Create(wave)))
            {
                // The RIFF size is 36 header bytes plus 2 bytes per sample, so 192000 samples give
                // 384036.
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + total * 2); writer.Write("WAVEfmt ".ToCharArray());
                // The fmt chunk is 16 bytes: PCM format 1, one channel, 16000 Hz, a byte rate of
                // 32000, a block align of 2 and 16 bits per sample.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(total * 2);
                // The amplitude scales a unit sine, so 12000 stays inside the short range; the
                // samples after the tone are zero.
                for (int i = 0; i < total; i++) writer.Write(i < tone ? (short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / rate)) : (short)0);
            }
        }

        /// <summary>
        /// Enumerable.Last throws when no message has arrived yet.
        /// </summary>
        private string Last() { lock (messages) return messages.Last(); }

        [Fact]
        public void VoiceCheckHearsTheVoiceOrSaysItIsTooQuiet()
        {
            Assert.Equal(new[] { Device }, AvatarMicrophone.Devices().Select(choice => choice.Key));
            Record(2, 12000, 10);
            avatar.CheckAsync(Device, CancellationToken.None).Wait();
            Assert.Equal("Голос слышно. Теперь нажмите «Начать».", Last());
            Record(0, 0, 10);
            avatar.CheckAsync(Device, CancellationToken.None).Wait();
            // A zero-length tone leaves only silence, which gives the too-quiet message.
            Assert.Equal("Сигнал слишком тихий. Проверьте микрофон или выберите «Тихий голос».", Last());
            Assert.Equal("Выберите микрофон.", Assert.Throws<AggregateException>(() => avatar.CheckAsync("", CancellationToken.None).Wait()).InnerException.Message);

            // A stop that meets a check ending by itself still leaves the avatar idle.
            var cancel = new CancellationTokenSource();
            Task check = avatar.CheckAsync(Device, cancel.Token);
            int once = 0;
            // Interlocked lets only the first ControlsChanged act; it cancels the check and waits
            // for it inside the handler, so the stop meets a check that is already ending.
            avatar.ControlsChanged += () => { if (Interlocked.Exchange(ref once, 1) == 0) { cancel.Cancel(); try { check.Wait(); } catch (AggregateException) { } } };
            avatar.StopAsync().Wait();
            Assert.False(avatar.Busy);
        }

        [Fact]
        public void SessionLevelFollowsTheMicrophoneUntilStopped()
        {
            Record(1.5, 12000, 30);
            avatar.StartAsync(Device).Wait();
            Assert.True(avatar.Running);
            Func<Dictionary<string, object>> state = () =>
            {
                // The state is fetched relative to the session's Url and parsed into a dictionary
                // by JavaScriptSerializer.
                using (var http = new HttpClient()) return (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(http.GetStringAsync(new Uri(new Uri(avatar.Url), "state")).Result);
            };
            Assert.Equal(true, state()["running"]);
            // The level must rise during the 1.5-second tone and then fall to zero in the silence
            // that follows.
            StandIn.Until(() => Convert.ToDouble(state()["level"]) > 0, "the voice");
            StandIn.Until(() => Convert.ToDouble(state()["level"]) == 0, "silence");
            avatar.StopAsync().Wait();
            Assert.False(avatar.Running);
            // Stopping clears the session's Url as well as Running.
            Assert.Equal("", avatar.Url);

            // A session started during a check keeps its microphone when the check ends.
            Record(20, 12000, 10);
            // The 20-second tone keeps the check running while the session starts.
            Task check = avatar.CheckAsync(Device, CancellationToken.None);
            avatar.StartAsync(Device).Wait();
            check.Wait();
            Assert.True(avatar.Running);
            StandIn.Until(() => Convert.ToDouble(state()["level"]) > 0, "the voice after the check", 5);
            avatar.StopAsync().Wait();
        }

        [Fact]
        public void DeviceFailureMidSessionReturnsToIdle()
        {
            Record(1, 12000, 30);
            // This variable makes the WAV device fail partway through the session.
            Environment.SetEnvironmentVariable("ZALTETRA_WAVE_FAIL_AFTER", "1");
            avatar.StartAsync(Device).Wait();
            // The session is marked stopped just before the message goes out, so wait for the message.
            StandIn.Until(() => { lock (messages) return messages.Count > 0 && messages.Last().StartsWith("Микрофон перестал передавать звук"); }, "the failure");
            Assert.False(avatar.Running);
            Assert.False(avatar.Busy);
        }
    }
}
