// Stand-in for the player interfaces of WPFSoundVisualizationLib, an outside library that no
// registry serves: only the members that the stand-in controls call on the player.
using System;
using System.ComponentModel;

namespace WPFSoundVisualizationLib
{
    public interface ISpectrumPlayer
    {
        /// <summary>
        /// Fills the buffer with FFT magnitudes of the samples played last; true while playing.
        /// </summary>
        bool GetFFTData(float[] fftDataBuffer);
    }

    public interface IWaveformPlayer : INotifyPropertyChanged
    {
        double ChannelLength { get; }
        double ChannelPosition { get; set; }
        float[] WaveformData { get; }
        TimeSpan SelectionBegin { get; }
        TimeSpan SelectionEnd { get; }
    }
}
