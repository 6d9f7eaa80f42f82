/*
 * Plays one audio file at a time through the region stage into a WaveOut device, and publishes
 * what the visual controls draw through PropertyChanged: waveform peaks, length, position,
 * selection and tags. OpenFile stops and disposes the previous device and reader, opens the new
 * reader, builds a peak summary, then resets length, position and selection before reading tags.
 * Play builds the output chain once per file and wraps the stage so that every frame played also
 * feeds a ring buffer that GetFFTData turns into a spectrum. The position timer and the device's
 * PlaybackStopped hand their work to the SynchronizationContext captured at construction. The
 * bPlaying and bPaused pair is the state that CanPlay, CanPause and CanStop read.
 */
using System;
using System.ComponentModel;
using System.Threading;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WPFSoundVisualizationLib;

namespace MobileTones
{
    /// <summary>
    /// The audio engine that the panel drives: one file, played through the looping, fading
    /// sample stage. It holds no WPF type and opens no output device until Play.
    /// </summary>
    public class NAudioEngine : INotifyPropertyChanged, ISpectrumPlayer, IWaveformPlayer
    {
        /// <summary>
        /// The single engine, built on the first read of Instance; that first read fixes which
        /// thread's SynchronizationContext receives the posted events.
        /// </summary>
        private static NAudioEngine instance;
        /// <summary>
        /// A power of two, because GetFFTData passes its base-2 logarithm (11) to the FFT; half of
        /// it, 1024 bins, is what callers receive.
        /// </summary>
        private const int fftSize = 2048;
        private const int waveformPoints = 2000;
        /// <summary>
        /// Public so that tests and callers can read from the stage directly; OpenFile sets its
        /// Source, and the selection, loop and fade properties below only forward to it.
        /// </summary>
        public readonly RegionSampleProvider SampleStage = new RegionSampleProvider();
        private readonly SynchronizationContext context;
        private readonly Timer positionTimer;
        /// <summary>
        /// Ring buffer of the latest left-channel samples; fftIndex is the next slot to overwrite,
        /// and so also the oldest sample.
        /// </summary>
        private readonly float[] fftSamples = new float[fftSize];
        private int fftIndex = 0;
        private WaveOut waveOut;
        private AudioFileReader activeStream;
        private TagLib.File fileTag;
        private float[] waveformData;
        private double channelLength;
        private double channelPosition;
        private bool bPlaying = false;
        private bool bPaused = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public static NAudioEngine Instance
        {
            get
            {
                if (instance == null)
                    instance = new NAudioEngine();
                return instance;
            }
        }

        private NAudioEngine()
        {
            // Created on the UI thread: the timer and the device post their events back to it.
            this.context = SynchronizationContext.Current;
            // Built without a due time, so it stays idle until Play calls Change.
            this.positionTimer = new Timer(delegate { this.Post(this.positionTimer_Tick); });
        }

        private void Post(Action action)
        {
            // Without a captured context the action runs at once on the calling thread, which for
            // the timer is a pool thread.
            if (this.context == null)
                action();
            else
                this.context.Post(delegate { action(); }, null);
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public AudioFileReader ActiveStream
        {
            get { return this.activeStream; }
        }

        public TagLib.File FileTag
        {
            get { return this.fileTag; }
            private set { this.fileTag = value; this.NotifyPropertyChanged("FileTag"); }
        }

        public float[] WaveformData
        {
            get { return this.waveformData; }
            private set { this.waveformData = value; this.NotifyPropertyChanged("WaveformData"); }
        }

        public double ChannelLength
        {
            get { return this.channelLength; }
            private set { this.channelLength = value; this.NotifyPropertyChanged("ChannelLength"); }
        }

        public double ChannelPosition
        {
            get { return this.channelPosition; }
            set
            {
                // Kept in 0..length: with a 3 s file, 99 gives 3 and -1 gives 0; the reader is
                // moved too, so playing or paused audio goes on from there.
                this.channelPosition = Math.Min(this.channelLength, Math.Max(0, value));
                if (this.activeStream != null)
                    this.activeStream.CurrentTime = TimeSpan.FromSeconds(this.channelPosition);
                this.NotifyPropertyChanged("ChannelPosition");
            }
        }

        public TimeSpan SelectionBegin
        {
            // Read back from the stage on each get, so a value set on SampleStage directly also
            // shows here, but raises no event.
            get { return this.SampleStage.RegionBegin; }
            set { this.SampleStage.RegionBegin = value; this.NotifyPropertyChanged("SelectionBegin"); }
        }

        public TimeSpan SelectionEnd
        {
            get { return this.SampleStage.RegionEnd; }
            set { this.SampleStage.RegionEnd = value; this.NotifyPropertyChanged("SelectionEnd"); }
        }

        /// <summary>
        /// Unlike the selection, these forwarders raise no PropertyChanged.
        /// </summary>
        public bool bLoop
        {
            get { return this.SampleStage.bLoop; }
            set { this.SampleStage.bLoop = value; }
        }

        public double fadeInSeconds
        {
            get { return this.SampleStage.fadeInSeconds; }
            set { this.SampleStage.fadeInSeconds = value; }
        }

        public double fadeOutSeconds
        {
            get { return this.SampleStage.fadeOutSeconds; }
            set { this.SampleStage.fadeOutSeconds = value; }
        }

        public bool CanPlay
        {
            // Also true while paused, so Play resumes a paused file.
            get { return (this.activeStream != null) && (this.bPlaying == false); }
        }

        public bool CanPause
        {
            get { return this.bPlaying; }
        }

        public bool CanStop
        {
            get { return (this.bPlaying == true) || (this.bPaused == true); }
        }

        public void OpenFile(string path)
        {
            // The device is halted before it and the reader it pulls from are disposed.
            this.Stop();
            if (this.waveOut != null)
                this.waveOut.Dispose();
            this.waveOut = null;
            if (this.activeStream != null)
                this.activeStream.Dispose();
            this.activeStream = null;
            // Stays null if the file fails, so the waveform is cleared as well.
            float[] waveform = null;
            try
            {
                this.activeStream = new AudioFileReader(path);
                waveform = this.ReadWaveform();
            }
            catch (Exception)
            {
                // A file that can't be played leaves no stream: the panel shows the error.
                if (this.activeStream != null)
                    this.activeStream.Dispose();
                this.activeStream = null;
            }
            this.SampleStage.Source = this.activeStream;
            this.WaveformData = waveform;
            // Set before ChannelPosition, so the clamp in that setter uses the new length.
            this.ChannelLength = (this.activeStream == null) ? 0 : this.activeStream.TotalTime.TotalSeconds;
            this.ChannelPosition = 0;
            this.SelectionBegin = TimeSpan.Zero;
            this.SelectionEnd = TimeSpan.Zero;
            TagLib.File tag = null;
            try
            {
                // Tags don't decide whether a file plays.
                if (this.activeStream != null)
                    tag = TagLib.File.Create(path);
            }
            catch (Exception)
            {
            }
            this.FileTag = tag;
        }

        private float[] ReadWaveform()
        {
            // Each point is the peak of an equal share of the whole file.
            float[] peaks = new float[waveformPoints];
            // The reader delivers 32-bit floats, so bytes / 4 counts samples over all channels.
            // For 3 s of 8000 Hz mono: 24000 samples, 12 per point, and the 2000 points cover the
            // file exactly; any remainder below 2000 samples is left unread.
            long samples = this.activeStream.Length / 4;
            float[] buffer = new float[(int)Math.Max(1, samples / waveformPoints)];
            for (int point = 0; point < waveformPoints; point++)
            {
                // At the end of the file Read returns 0, and the remaining points stay at zero.
                int read = this.activeStream.Read(buffer.AsSpan());
                for (int i = 0; i < read; i++)
                    peaks[point] = Math.Max(peaks[point], Math.Abs(buffer[i]));
            }
            // Rewinds after the scan so playback starts at the beginning.
            this.activeStream.Position = 0;
            return peaks;
        }

        public void Play()
        {
            if (this.CanPlay == false) return;
            // OpenFile drops the device, so each file builds a new chain here, and a resume after
            // Pause reuses the existing one.
            if (this.waveOut == null)
            {
                // Raises Sample once for every frame that the device pulls through the stage, on
                // the device's thread.
                NotifyingSampleProvider notifying = new NotifyingSampleProvider(this.SampleStage);
                notifying.Sample += this.notifying_Sample;
                this.waveOut = new WaveOut();
                this.waveOut.PlaybackStopped += this.waveOut_PlaybackStopped;
                // Init reads the stage's WaveFormat, which needs Source; CanPlay has already
                // checked that a stream is open.
                this.waveOut.Init(notifying);
            }
            this.waveOut.Play();
            this.bPlaying = true;
            this.bPaused = false;
            // The first tick comes at once, and further ticks every 100 ms.
            this.positionTimer.Change(0, 100);
        }

        public void Pause()
        {
            if (this.CanPause == false) return;
            this.bPlaying = false;
            this.bPaused = true;
            this.waveOut.Pause();
            this.positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Stop()
        {
            // The state changes first, so the device's PlaybackStopped is not taken for the end.
            this.bPlaying = false;
            this.bPaused = false;
            if (this.waveOut != null)
                this.waveOut.Stop();
            this.positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void positionTimer_Tick()
        {
            if ((this.bPlaying == false) || (this.activeStream == null)) return;
            // The field is written, not the property, so the reader is not seeked to where it
            // already is while the device reads from it.
            this.channelPosition = this.activeStream.CurrentTime.TotalSeconds;
            this.NotifyPropertyChanged("ChannelPosition");
        }

        private void waveOut_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            // Posted so that bPlaying is read on the same thread that Stop and Pause change it on.
            this.Post(delegate
            {
                // Still playing means the file reached its end rather than Stop being called.
                if (this.bPlaying == true)
                    this.NotifyPropertyChanged("PlaybackEnded");
            });
        }

        private void notifying_Sample(object sender, SampleEventArgs e)
        {
            // Only the first channel of each frame is kept.
            this.fftSamples[this.fftIndex] = e.Left;
            this.fftIndex = (this.fftIndex + 1) % fftSize;
        }

        public bool GetFFTData(float[] fftDataBuffer)
        {
            // Magnitudes of the last fftSize samples played, Hann windowed.
            Complex[] fft = new Complex[fftSize];
            // Starting at fftIndex reads the ring from oldest to newest: with fftIndex 5, i = 0
            // reads slot 5, i = 2042 slot 2047 and i = 2043 slot 0.
            for (int i = 0; i < fftSize; i++)
                fft[i].X = (float)(this.fftSamples[(this.fftIndex + i) % fftSize] * FastFourierTransform.HannWindow(i, fftSize));
            FastFourierTransform.FFT(true, (int)Math.Log2(fftSize), fft);
            // For a real input the upper half mirrors the lower one, so only the first 1024 bins
            // are copied; at 44100 Hz each bin spans about 21.5 Hz.
            for (int i = 0; (i < fftDataBuffer.Length) && (i < fftSize / 2); i++)
                fftDataBuffer[i] = (float)Math.Sqrt(fft[i].X * fft[i].X + fft[i].Y * fft[i].Y);
            // False when not playing, which tells the analyzer to drop the bars.
            return this.bPlaying;
        }
    }
}
