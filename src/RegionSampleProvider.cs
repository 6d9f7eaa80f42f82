using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MobileTones
{
    /// <summary>
    /// The sample stage of playback and conversion. While bLoop is on and the region is not
    /// empty, reading that reaches RegionEnd goes on from RegionBegin, and the region is faded in
    /// after RegionBegin and out before RegionEnd. It holds no WPF type.
    /// </summary>
    public class RegionSampleProvider : ISampleProvider
    {
        public AudioFileReader Source;
        public bool bLoop = false;
        public TimeSpan RegionBegin;
        public TimeSpan RegionEnd;
        public double fadeInSeconds = 0;
        public double fadeOutSeconds = 0;

        public WaveFormat WaveFormat
        {
            get { return this.Source.WaveFormat; }
        }

        /// <summary>
        /// The input that wndConvert hands to the encoder: the region StartTime..EndTime (100 ns
        /// ticks) taken once through the stage with its fades, as 16-bit PCM.
        /// </summary>
        public static IWaveProvider EncoderInput(AudioFileReader reader, UInt64 startTime, UInt64 endTime, double fadeIn, double fadeOut)
        {
            RegionSampleProvider stage = new RegionSampleProvider();
            stage.Source = reader;
            stage.bLoop = true;
            stage.RegionBegin = TimeSpan.FromTicks((long)startTime);
            stage.RegionEnd = TimeSpan.FromTicks((long)endTime);
            stage.fadeInSeconds = fadeIn;
            stage.fadeOutSeconds = fadeOut;
            reader.Position = stage.FrameOf(stage.RegionBegin) * reader.WaveFormat.BlockAlign;
            OffsetSampleProvider once = new OffsetSampleProvider(stage);
            // The stage would loop for ever: exactly one pass of the region is taken.
            once.TakeSamples = (int)(stage.FrameOf(stage.RegionEnd) - stage.FrameOf(stage.RegionBegin)) * reader.WaveFormat.Channels;
            return once.ToWaveProvider16();
        }

        private long FrameOf(TimeSpan time)
        {
            return time.Ticks * this.Source.WaveFormat.SampleRate / TimeSpan.TicksPerSecond;
        }

        public int Read(Span<float> buffer)
        {
            int channels = this.Source.WaveFormat.Channels;
            long begin = this.FrameOf(this.RegionBegin);
            long end = this.FrameOf(this.RegionEnd);
            bool looping = (this.bLoop == true) && (end > begin);
            int total = 0;
            while (total < buffer.Length)
            {
                long frame = this.Source.Position / this.Source.WaveFormat.BlockAlign;
                int wanted = buffer.Length - total;
                // A read never passes RegionEnd, so the loop turns exactly at that sample.
                if ((looping == true) && (frame < end))
                    wanted = (int)Math.Min(wanted, (end - frame) * channels);
                int read = this.Source.Read(buffer.Slice(total, wanted));
                if (looping == true)
                    this.Fade(buffer.Slice(total, read), frame, begin, end, channels);
                total += read;
                if ((looping == true) && (frame < end) && (frame + read / channels >= end))
                {
                    this.Source.Position = begin * this.Source.WaveFormat.BlockAlign;
                    continue;
                }
                if (read == 0) break;
            }
            return total;
        }

        private void Fade(Span<float> samples, long firstFrame, long begin, long end, int channels)
        {
            double fadeInFrames = this.fadeInSeconds * this.Source.WaveFormat.SampleRate;
            double fadeOutFrames = this.fadeOutSeconds * this.Source.WaveFormat.SampleRate;
            for (int i = 0; i < samples.Length; i++)
            {
                long frame = firstFrame + i / channels;
                if ((frame < begin) || (frame >= end)) continue;
                double gain = 1.0;
                if (frame - begin < fadeInFrames)
                    gain = (frame - begin) / fadeInFrames;
                if (end - frame < fadeOutFrames)
                    gain = Math.Min(gain, (end - frame) / fadeOutFrames);
                samples[i] = (float)(samples[i] * gain);
            }
        }
    }
}
