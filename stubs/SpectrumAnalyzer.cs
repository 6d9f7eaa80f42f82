// Stand-in for WPFSoundVisualizationLib.SpectrumAnalyzer, an outside library that no registry
// serves: while the player plays, bars drawn from its FFT data a few dozen times a second.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace WPFSoundVisualizationLib
{
    public class SpectrumAnalyzer : FrameworkElement
    {
        private const int barCount = 32;
        private readonly float[] fftData = new float[1024];
        private readonly double[] barHeights = new double[barCount];
        private readonly DispatcherTimer refreshTimer = new DispatcherTimer();
        private ISpectrumPlayer soundPlayer;

        public SpectrumAnalyzer()
        {
            this.refreshTimer.Interval = TimeSpan.FromMilliseconds(40);
            this.refreshTimer.Tick += this.refreshTimer_Tick;
        }

        public void RegisterSoundPlayer(ISpectrumPlayer soundPlayer)
        {
            this.soundPlayer = soundPlayer;
            this.refreshTimer.Start();
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            // Once playback stops the bars fall to zero.
            if (this.soundPlayer.GetFFTData(this.fftData) == false)
                Array.Clear(this.fftData);
            // The bins are shared out on a logarithmic scale, as the ear hears them.
            for (int bar = 0; bar < barCount; bar++)
            {
                int first = (int)Math.Pow(this.fftData.Length, (double)bar / barCount);
                int last = Math.Max(first + 1, (int)Math.Pow(this.fftData.Length, (double)(bar + 1) / barCount));
                double peak = 0;
                for (int i = first; i < last; i++)
                    peak = Math.Max(peak, this.fftData[i]);
                // Decibels from -60 (empty) to 0 (full): a full-scale sine gives a magnitude of about 0.25.
                this.barHeights[bar] = Math.Max(0, 1 + 20 * Math.Log10(peak * 4 + 1e-9) / 60);
            }
            this.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double width = this.ActualWidth / barCount;
            for (int bar = 0; bar < barCount; bar++)
            {
                double height = this.barHeights[bar] * this.ActualHeight;
                drawingContext.DrawRectangle(Brushes.SteelBlue, null, new Rect(bar * width + 1, this.ActualHeight - height, Math.Max(0, width - 2), height));
            }
        }
    }
}
