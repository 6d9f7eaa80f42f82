// Stand-in for WPFSoundVisualizationLib.WaveformTimeline, an outside library that no registry
// serves: the player's waveform, its selection as a band and its playhead; a click moves the playhead.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace WPFSoundVisualizationLib
{
    public class WaveformTimeline : FrameworkElement
    {
        private static readonly Brush selectionBrush = new SolidColorBrush(Color.FromArgb(80, 255, 165, 0));
        private static readonly Pen waveformPen = new Pen(Brushes.SteelBlue, 1);
        private static readonly Pen playheadPen = new Pen(Brushes.Red, 1);
        private IWaveformPlayer soundPlayer;

        public void RegisterSoundPlayer(IWaveformPlayer soundPlayer)
        {
            this.soundPlayer = soundPlayer;
            soundPlayer.PropertyChanged += this.soundPlayer_PropertyChanged;
            this.InvalidateVisual();
        }

        private void soundPlayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "WaveformData":
                case "ChannelLength":
                case "ChannelPosition":
                case "SelectionBegin":
                case "SelectionEnd":
                    this.InvalidateVisual();
                    break;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            this.InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if ((this.soundPlayer == null) || (this.ActualWidth <= 0)) return;
            // Unlike the library's timeline, which also sets SelectionBegin and SelectionEnd by
            // dragging, this stub never changes the selection from the mouse.
            this.soundPlayer.ChannelPosition = e.GetPosition(this).X / this.ActualWidth * this.soundPlayer.ChannelLength;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double width = this.ActualWidth;
            double height = this.ActualHeight;
            // The transparent background lets a click anywhere reach the control.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            if ((this.soundPlayer == null) || (this.soundPlayer.ChannelLength <= 0)) return;
            double scale = width / this.soundPlayer.ChannelLength;
            double begin = this.soundPlayer.SelectionBegin.TotalSeconds * scale;
            double end = this.soundPlayer.SelectionEnd.TotalSeconds * scale;
            if (end > begin)
                drawingContext.DrawRectangle(selectionBrush, null, new Rect(begin, 0, end - begin, height));
            float[] peaks = this.soundPlayer.WaveformData;
            if (peaks != null)
            {
                for (int x = 0; x < (int)width; x++)
                {
                    double peak = peaks[(int)(x * peaks.Length / width)] * height / 2;
                    drawingContext.DrawLine(waveformPen, new Point(x + 0.5, height / 2 - peak), new Point(x + 0.5, height / 2 + peak));
                }
            }
            double playhead = this.soundPlayer.ChannelPosition * scale;
            drawingContext.DrawLine(playheadPen, new Point(playhead, 0), new Point(playhead, height));
        }
    }
}
