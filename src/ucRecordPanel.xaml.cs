/*
 * Records 16-bit mono at 44.1 kHz from the default input into a new temporary WAV file and shows
 * the time recorded so far. btnRecord opens the device and the writer; every buffer that arrives
 * is written and its time posted to the text. Stop and Back both end the recording, and
 * RecordingStopped then closes the device and writer on the UI thread. bOpenRecording records
 * which of the two buttons stopped it, so that only Stop hands the file to the audio panel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;

namespace MobileTones
{
    /// <summary>
    /// Interaction logic for ucRecordPanel.xaml
    /// </summary>
    public partial class ucRecordPanel : UserControl
    {
        private WaveIn waveIn;
        private WaveFileWriter waveWriter;
        private string recordFile;
        /// <summary>
        /// Set before each StopRecording, because RecordingStopped reads it later, on the UI
        /// thread.
        /// </summary>
        private bool bOpenRecording = false;

        public ucRecordPanel()
        {
            InitializeComponent();
        }

        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            // A new name each time: the engine may still hold the previous recording open.
            this.recordFile = Path.Combine(Path.GetTempPath(), "Recording " + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                this.waveIn = new WaveIn();
                this.waveIn.WaveFormat = new WaveFormat(44100, 16, 1);
                this.waveIn.DataAvailable += this.waveIn_DataAvailable;
                this.waveIn.RecordingStopped += this.waveIn_RecordingStopped;
                // Made before StartRecording, so the first DataAvailable already finds a writer.
                this.waveWriter = new WaveFileWriter(this.recordFile, this.waveIn.WaveFormat);
                this.waveIn.StartRecording();
            }
            catch (Exception ex)
            {
                // No microphone: the error is shown, and the program goes on.
                this.CloseRecording();
                wndMessage MsgWnd = new wndMessage();
                MsgWnd.txtMessage.Text = ex.Message;
                MsgWnd.ShowDialog();
                return;
            }
            this.txtRecordTime.Text = "00:00:00.00";
            this.btnRecord.IsEnabled = false;
            this.btnStop.IsEnabled = true;
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // Set before StopRecording, because RecordingStopped reads it.
            this.bOpenRecording = true;
            this.waveIn.StopRecording();
            this.btnStop.IsEnabled = false;
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // btnStop is enabled only while a recording runs, so nothing is stopped twice.
            if (this.btnStop.IsEnabled == true)
            {
                this.bOpenRecording = false;
                this.waveIn.StopRecording();
                this.btnStop.IsEnabled = false;
            }
            ((MainWindow)Application.Current.MainWindow).ctrlAudioPanel.HideRecorder();
        }

        private void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            this.waveWriter.Write(e.Buffer, 0, e.BytesRecorded);
            // 88200 bytes per second for this format: 44100 bytes written shows 00:00:00.50.
            TimeSpan recorded = TimeSpan.FromSeconds((double)this.waveWriter.Length / this.waveWriter.WaveFormat.AverageBytesPerSecond);
            // recorded is a local, so the text shows the length at this buffer even if more data
            // arrives before the UI thread runs.
            this.Dispatcher.BeginInvoke(new Action(delegate { this.txtRecordTime.Text = recorded.ToString("hh\\:mm\\:ss\\.ff"); }));
        }

        private void waveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                // Disposing the writer finishes the WAV header before the file is opened.
                this.CloseRecording();
                this.btnRecord.IsEnabled = true;
                // Opening the recording also returns the panel to the editing view.
                if (this.bOpenRecording == true)
                    ((MainWindow)Application.Current.MainWindow).ctrlAudioPanel.OpenFile(this.recordFile);
            }));
        }

        /// <summary>
        /// Either field may be null after a partial start, so each is checked.
        /// </summary>
        private void CloseRecording()
        {
            if (this.waveWriter != null)
                this.waveWriter.Dispose();
            this.waveWriter = null;
            if (this.waveIn != null)
                this.waveIn.Dispose();
            this.waveIn = null;
        }
    }
}
