// Stand-in for WPFSoundVisualizationLib.DigitalClock, an outside library that no registry serves:
// a text that shows Time as hh:mm:ss.ff.
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFSoundVisualizationLib
{
    public class DigitalClock : TextBlock
    {
        private TimeSpan time;

        public DigitalClock()
        {
            this.FontFamily = new FontFamily("Consolas");
            this.Time = TimeSpan.Zero;
        }

        public TimeSpan Time
        {
            get { return this.time; }
            set
            {
                this.time = value;
                this.Text = value.ToString("hh\\:mm\\:ss\\.ff");
            }
        }
    }
}
