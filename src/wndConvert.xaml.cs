/*
 * Encodes one region of an input file into an output file with Media Foundation on a worker
 * thread, while the window shows the output name. StartEncode takes every value from the
 * dictionary: InputURL, OutputURL, AudioFormat, StartTime and EndTime as UInt64 ticks, and FadeIn
 * and FadeOut as doubles. Encode turns the reader into one faded pass of 16-bit PCM and writes it
 * with the chosen type and bit rate. A continuation returns to the UI thread to report any failure
 * and to close the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using MFManagedEncode.MediaFoundation;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace MobileTones
{
    /// <summary>
    /// Interaction logic for wndConvert.xaml
    /// </summary>
    public partial class wndConvert : Window
    {
        public wndConvert()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// Starts the encode in the background and returns at once; the window closes when it ends.
        /// </summary>
        public void StartEncode(Dictionary<String, Object> encodeDetails)
        {
            this.txtOutputFile.Text = Path.GetFileName((String)encodeDetails["OutputURL"]);
            // The continuation runs whether Encode succeeds or fails; a failure arrives as an
            // AggregateException, and GetBaseException gives its innermost error.
            Task.Run(delegate { this.Encode(encodeDetails); }).ContinueWith(delegate (Task encode)
            {
                this.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (encode.Exception != null)
                    {
                        wndMessage MsgWnd = new wndMessage();
                        MsgWnd.txtMessage.Text = encode.Exception.GetBaseException().Message;
                        MsgWnd.ShowDialog();
                    }
                    this.Close();
                }));
            });
        }

        private void Encode(Dictionary<String, Object> encodeDetails)
        {
            AudioFormat audioFormat = (AudioFormat)encodeDetails["AudioFormat"];
            // Each cast unboxes, so a value stored under another type, such as a long for
            // StartTime, throws here and is reported as an error.
            using (AudioFileReader reader = new AudioFileReader((String)encodeDetails["InputURL"]))
            {
                IWaveProvider pcm = RegionSampleProvider.EncoderInput(reader, (UInt64)encodeDetails["StartTime"], (UInt64)encodeDetails["EndTime"], (double)encodeDetails["FadeIn"], (double)encodeDetails["FadeOut"]);
                MediaFoundationApi.Startup();
                // Media Foundation picks the container from the output file's extension.
                MediaType mediaType = MediaFoundationEncoder.SelectMediaType(audioFormat.Subtype, pcm.WaveFormat, (int)audioFormat.AvgBytePerSecond * 8);
                using (MediaFoundationEncoder encoder = new MediaFoundationEncoder(mediaType))
                {
                    encoder.Encode((String)encodeDetails["OutputURL"], pcm);
                }
            }
        }
    }
}
