/*
 * Tests NAudioEngine and RegionSampleProvider with synthetic ramp files, in which each sample's
 * value shows the frame it came from, so the expected value at any index of the output can be
 * worked out exactly. Every test shares the one engine instance and opens its own file, and the
 * handler added in the first test stays attached. The last test checks the English language file
 * for messages the panel shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using MobileTones;
using NAudio.Wave;
using Xunit;

namespace RingtoneMaker.Tests
{
    public class EngineTests
    {
        private const int sampleRate = 8000;

        // Three seconds of a ramp: frame i holds i / 24000 (negated on the second channel), so
        // each sample tells which frame it came from.
        private static string WriteRamp(int channels)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            // 3 s at 8000 Hz: 24000 frames, with the last one at 23999 / 24000.
            float[] samples = new float[3 * sampleRate * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = Ramp(i / channels) * ((i % channels == 0) ? 1 : -1);
            using (WaveFileWriter writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)))
                writer.WriteSamples(samples, 0, samples.Length);
            return path;
        }

        private static float Ramp(int frame)
        {
            return frame / 24000f;
        }

        [Fact]
        public void OpenFileLoadsAudioAndRaisesWhatThePanelListensTo()
        {
            NAudioEngine engine = NAudioEngine.Instance;
            List<string> raised = new List<string>();
            engine.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            engine.OpenFile(WriteRamp(1));

            // 24000 frames / 8000 Hz = 3.0 s.
            Assert.Equal(3.0, engine.ChannelLength, 3);
            Assert.NotNull(engine.ActiveStream);
            Assert.NotNull(engine.FileTag);
            Assert.True(engine.CanPlay);
            Assert.False(engine.CanPause);
            Assert.False(engine.CanStop);
            // Every one of the five names must have been raised; other names, such as
            // WaveformData, are allowed.
            Assert.Subset(new HashSet<string>(raised), new HashSet<string> { "FileTag", "ChannelLength", "ChannelPosition", "SelectionBegin", "SelectionEnd" });
            // A position past the end is clamped to the length.
            engine.ChannelPosition = 99;
            Assert.Equal(engine.ChannelLength, engine.ChannelPosition);
        }

        [Fact]
        public void OpenFileOnAFileThatIsNotAudioLeavesNothingToPlay()
        {
            NAudioEngine engine = NAudioEngine.Instance;
            // A playable file is opened first, so the assertions show that a failed open clears
            // the previous one.
            engine.OpenFile(WriteRamp(1));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllText(path, "not audio");
            engine.OpenFile(path);

            Assert.Null(engine.ActiveStream);
            Assert.False(engine.CanPlay);
            Assert.Equal(0, engine.ChannelLength);
        }

        // The values that btnPreview_Click gives the engine, for the region 1 s to 2 s.
        private static NAudioEngine OpenRegion(bool bLoop)
        {
            NAudioEngine engine = NAudioEngine.Instance;
            engine.OpenFile(WriteRamp(1));
            engine.SelectionBegin = TimeSpan.FromSeconds(1);
            engine.SelectionEnd = TimeSpan.FromSeconds(2);
            engine.bLoop = bLoop;
            engine.fadeInSeconds = 0.5;
            engine.fadeOutSeconds = 0.5;
            // Seeks the reader to frame 8000, the start of the region.
            engine.ChannelPosition = engine.SelectionBegin.TotalSeconds;
            return engine;
        }

        [Fact]
        public void PreviewLoopsTheRegionWithItsFades()
        {
            // One pass of the region is 8000 frames (1 s to 2 s), so the last two samples come
            // after the jump back.
            float[] played = new float[sampleRate + 2];
            Assert.Equal(played.Length, OpenRegion(true).SampleStage.Read(played));
            // Frame 8000 is RegionBegin: the fade-in gain is 0 / 4000 (0.5 s × 8000 Hz).
            Assert.Equal(0, played[0]);
            // Frame 10000: fade-in gain 2000 / 4000 = 0.5; 6000 frames before the end is outside
            // the fade-out.
            Assert.Equal(Ramp(8000 + 2000) * 0.5f, played[2000], 5);
            // Frame 12000 is exactly 4000 frames from both ends, so neither fade applies.
            Assert.Equal(Ramp(8000 + 4000), played[4000], 5);
            // Frame 15999 is 1 frame before the end: gain 1 / 4000.
            Assert.Equal(Ramp(8000 + 7999) / 4000, played[7999], 5);
            // SelectionEnd goes on exactly at SelectionBegin, faded in again.
            Assert.Equal(0, played[8000]);
            Assert.Equal(Ramp(8000 + 1) / 4000, played[8001], 5);
        }

        [Fact]
        public void WithoutLoopPlaybackRunsToTheEndUnfaded()
        {
            float[] played = new float[3 * sampleRate];
            // With the loop off, reading runs from frame 8000 to the file's end at 24000, 16000
            // samples, and then stops at the zero read.
            Assert.Equal(2 * sampleRate, OpenRegion(false).SampleStage.Read(played));
            Assert.Equal(Ramp(8000), played[0], 5);
            Assert.Equal(Ramp(23999), played[2 * sampleRate - 1], 5);
        }

        [Fact]
        public void ConvertHandsTheEncoderTheRegionOnceFadedAs16BitPcm()
        {
            using (AudioFileReader reader = new AudioFileReader(WriteRamp(2)))
            {
                // StartTime and EndTime as btnConvert_Click gives them, in 100 ns ticks.
                IWaveProvider pcm = RegionSampleProvider.EncoderInput(reader, 5000000, 15000000, 0.25, 0.25);
                Assert.Equal(16, pcm.WaveFormat.BitsPerSample);
                byte[] buffer = new byte[64000];
                int length = 0;
                int read;
                while ((read = pcm.Read(buffer.AsSpan(length))) > 0)
                    length += read;

                // 8000 frames × 2 channels × 2 bytes = 32000 bytes, half the buffer.
                Assert.Equal(sampleRate * 2 * 2, length);
                // Stereo 16-bit samples interleave, so frame f, channel c starts at byte (2f + c)
                // × 2; only three decimals are compared because of 16-bit rounding.
                Func<int, int, float> sample = (frame, channel) => BitConverter.ToInt16(buffer, (frame * 2 + channel) * 2) / 32768f;
                Assert.Equal(0, sample(0, 0));
                // Output frame 1000 is file frame 5000, 1000 frames into the 2000-frame fade-in:
                // gain 0.5.
                Assert.Equal(Ramp(4000 + 1000) * 0.5f, sample(1000, 0), 3);
                Assert.Equal(Ramp(4000 + 4000), sample(4000, 0), 3);
                // The second channel holds the negated ramp.
                Assert.Equal(-Ramp(4000 + 4000), sample(4000, 1), 3);
                // Output frame 7000 is 1000 frames before the end: fade-out gain 0.5.
                Assert.Equal(Ramp(4000 + 7000) * 0.5f, sample(7000, 0), 3);
            }
        }

        [Fact]
        public void LanguageFileHoldsEveryMessageOfThePanel()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(AppContext.BaseDirectory, "Languages", "English.xml"));
            foreach (string message in new[] { "MsgErrorOnLoading", "MsgNoRegionSelected", "MsgMaximumDuration" })
                Assert.False(string.IsNullOrWhiteSpace(xmlDoc.DocumentElement.SelectSingleNode(message).InnerText));
        }
    }
}
