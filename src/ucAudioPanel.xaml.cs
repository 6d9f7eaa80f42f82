/*
 * Lets the user load an audio or video file, mark a start and end point with a two-thumb range
 * slider or the waveform, preview that region in a loop with optional fades, and pass the region
 * to an encoding window. All playback state lives in the shared NAudioEngine singleton. The
 * control pushes user input into the engine's selection, position, loop and fade properties, and
 * reacts to its PropertyChanged notifications to refresh the clock, the slider thumbs and the time
 * boxes. Because slider changes write the selection and selection notifications move the slider,
 * two guard flags break that cycle. Error and warning dialogs read their text from the language
 * XML file chosen in the main window's options, and keep their existing text if that lookup
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.ComponentModel;
using Microsoft.Win32;
using System.Xml;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace MobileTones
{
    /// <summary>
    /// Interaction logic for ucAudioPanel.xaml
    /// </summary>
    public partial class ucAudioPanel : UserControl
    {
        /// <summary>
        /// Used here only to reach the options control's language combo box, whose selected item's
        /// Tag gives the path of the message XML file.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Pipe-separated label/pattern pairs for the open dialog: the first pair uses the
        /// extension list as both its label and its pattern, and the "(*.*)" pair matches any file.
        /// </summary>
        public string fileFilter = "*.aac;*.adts;*.mp3;*.m4a;*.wav;*.wma;*.ogg;*.flac;*.3g2;*.3gp;*.3gp2;*.3gpp;*.asf;*.avi;*.m4v;*.mp4;*.mov;*.wmv;*.webm|*.aac;*.adts;*.mp3;*.m4a;*.wav;*.wma;*.ogg;*.flac;*.3g2;*.3gp;*.3gp2;*.3gpp;*.asf;*.avi;*.m4v;*.mp4;*.mov;*.wmv;*.webm|(*.*)|*.*";
        public string inputFile;
        public string outputFile;
        /// <summary>
        /// Set by NAudioEngine_PropertyChanged while it moves a thumb itself, so both ValueChanged
        /// handlers return early instead of writing the selection back into the engine.
        /// </summary>
        private bool bLowerValueChanged = false;
        private bool bUpperValueChanged = false;
        /// <summary>
        /// Kept in step with NAudioEngine.Instance.bLoop in every place this control sets that
        /// flag.
        /// </summary>
        private bool bLoopRegion = false;
        /// <summary>
        /// Remembered for the session; each is used as the dialog's starting folder only while the
        /// directory still exists.
        /// </summary>
        private string lastInputFolder;
        private string lastOutputFolder;
        private bool bFadeIn = true;
        private bool bFadeOut = true;
        /// <summary>
        /// Fade lengths in seconds taken from the fade combo boxes; the default of 1.0 matches
        /// combo index 1. They reach the engine only while the matching checkbox is checked.
        /// </summary>
        private double dFadeIn = 1.0;
        private double dFadeOut = 1.0;

        public ucAudioPanel()
        {
            // Must run first so the named XAML elements used below exist.
            InitializeComponent();

            // Get the reference to the parent window
            this.mainWindow = Application.Current.MainWindow as MainWindow;

            // Get the instance of the NAudio engine
            NAudioEngine nae = NAudioEngine.Instance;

            // Register some event handlers to do stuff
            nae.PropertyChanged += new PropertyChangedEventHandler(NAudioEngine_PropertyChanged);
            // The spectrum analyzer and waveform both attach to the same engine instance, so they
            // follow the file and position this control drives.
            this.spectrumAnalyzer.RegisterSoundPlayer(nae);
            this.waveformTimeline.RegisterSoundPlayer(nae);

            // initialize the lower and upper sliders of rangeslider
            this.rangeSlider.LowerSlider.Value = 0;
            // Both thumbs are zeroed before the ValueChanged handlers are attached, so this reset
            // does not push a selection into the engine.
            this.rangeSlider.UpperSlider.Value = 0;

            // create handler for changing of the lower and upper sliders of rangeslider
            this.rangeSlider.LowerSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(LowerSlider_ValueChanged);
            this.rangeSlider.UpperSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(UpperSlider_ValueChanged);
        }

        /// <summary>
        /// Event Handler for property change events on the NAudio instance
        /// </summary>
        void NAudioEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NAudioEngine nae = NAudioEngine.Instance;
            // Runs for every engine property change; names not listed fall through with no effect.
            switch (e.PropertyName)
            {
                // File related events

                case "FileTag":
                    // FileTag is null when the opened file has no readable tag, and then no
                    // picture handling happens.
                    if (nae.FileTag != null)
                    {
                        TagLib.Tag t = nae.FileTag.Tag;
                        if (t.Pictures.Length > 0)
                        {
                            MemoryStream ms = new MemoryStream(t.Pictures[0].Data.Data);
                            using (ms)
                            {
                                try
                                {
                                    BitmapImage bi = new BitmapImage();
                                    bi.BeginInit();
                                    // OnLoad makes EndInit read all image bytes at once, so the
                                    // bitmap does not depend on the stream after it is closed. An
                                    // image format with no available decoder raises
                                    // NotSupportedException, which is swallowed.
                                    bi.CacheOption = BitmapCacheOption.OnLoad;
                                    bi.StreamSource = ms;
                                    bi.EndInit();
                                }
                                catch (NotSupportedException)
                                {
                                    // System.NotSupportedException: No imaging component suitable to complete this operation was found.
                                }
                                ms.Close();
                            }
                        }
                    }
                    break;
                case "ChannelLength":
                    // Setup the range slider
                    rangeSlider.Minimum = 0;
                    // The slider spans the file length in seconds. Resetting the thumbs fires
                    // their ValueChanged handlers with the guards clear whenever a thumb was not
                    // already at 0, which writes a zero selection and a zero position into the
                    // engine.
                    rangeSlider.Maximum = nae.ChannelLength;
                    rangeSlider.LowerSlider.Value = 0;
                    rangeSlider.UpperSlider.Value = 0;
                    break;
                case "ChannelPosition":
                    // Update the digital clock time
                    this.clockDisplay.Time = TimeSpan.FromSeconds(nae.ChannelPosition);
                    break;
                case "SelectionBegin":
                    // Backslashes escape the colon and dot in the TimeSpan custom format. "ff"
                    // gives truncated hundredths, so 83.456 s becomes "00:01:23.45".
                    this.txtCutStart.Text = nae.SelectionBegin.ToString("hh\\:mm\\:ss\\.ff");
                    // The guard stops LowerSlider_ValueChanged from writing this value back into
                    // the engine.
                    bLowerValueChanged = true;
                    this.rangeSlider.LowerSlider.Value = nae.SelectionBegin.TotalSeconds;
                    bLowerValueChanged = false;
                    this.txtCutDuration.Text = "00:00:00.00";
                    // Duration is end minus begin, recomputed whenever either end changes.
                    this.txtCutDuration.Text = nae.SelectionEnd.Subtract(nae.SelectionBegin).ToString("hh\\:mm\\:ss\\.ff");
                    // Any change of the selection turns looping on, so further playback repeats
                    // the region.
                    bLoopRegion = true;
                    nae.bLoop = true;
                    break;
                case "SelectionEnd":
                    this.txtCutStop.Text = nae.SelectionEnd.ToString("hh\\:mm\\:ss\\.ff");
                    bUpperValueChanged = true;
                    this.rangeSlider.UpperSlider.Value = nae.SelectionEnd.TotalSeconds;
                    bUpperValueChanged = false;
                    this.txtCutDuration.Text = "00:00:00.00";
                    this.txtCutDuration.Text = nae.SelectionEnd.Subtract(nae.SelectionBegin).ToString("hh\\:mm\\:ss\\.ff");
                    bLoopRegion = true;
                    nae.bLoop = true;
                    break;
                case "PlaybackEnded":
                    // Reuses the stop handler, which clears looping, rewinds to 0 and restores the
                    // Play button.
                    this.btnStop_Click(null, null);
                    break;
            }
        }

        private void btnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            ofd.Filter = fileFilter;
            // If the dialog is cancelled, the method returns before the remembered folder is
            // updated.
            if ((lastInputFolder != null) && System.IO.Directory.Exists(lastInputFolder))
                ofd.InitialDirectory = lastInputFolder;
            if (ofd.ShowDialog() != true) return;
            FileInfo fi = new FileInfo(ofd.FileName);
            lastInputFolder = fi.DirectoryName;
            OpenFile(ofd.FileName);
        }

        public void OpenFile(string filename)
        {
            // Looping is cleared before the new file opens, so the previous file's region loop
            // does not carry over.
            NAudioEngine.Instance.bLoop = false;
            bLoopRegion = false;
            NAudioEngine.Instance.OpenFile(filename);
            // Loading counts as failed only when there is no active stream and the engine cannot
            // play. After the dialog the method still continues, so inputFile and the name box are
            // set to this file either way.
            if ((NAudioEngine.Instance.ActiveStream == null) && (NAudioEngine.Instance.CanPlay == false))
            {
                // Display error
                wndMessage MsgWnd = new wndMessage();
                try
                {
                    // A missing XML element makes SelectSingleNode return null, and the InnerText
                    // access then throws. The empty catch below absorbs that and any load error,
                    // and the dialog opens with its existing text.
                    String xmlFilename = (String)((ComboBoxItem)mainWindow.ctrlOptions.comboLanguage.SelectedItem).Tag;

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlFilename);
                    XmlElement xmlRoot = xmlDoc.DocumentElement;

                    String sMsgErrorOnLoading = xmlRoot.SelectSingleNode("MsgErrorOnLoading").InnerText;
                    MsgWnd.txtMessage.Text = sMsgErrorOnLoading;
                }
                catch (Exception)
                {

                }
                MsgWnd.ShowDialog();
            }
            this.btnPlay.Visibility = System.Windows.Visibility.Visible;
            this.btnPause.Visibility = System.Windows.Visibility.Collapsed;
            this.inputFile = filename;
            try
            {
                FileInfo infile = new FileInfo(filename);
                // Shows the name without its extension; for example, "song.mp3" is shown as
                // "song".
                this.txtFileName.Text = infile.Extension == "" ? infile.Name : infile.Name.Replace(infile.Extension, "");
            }
            catch(Exception)
            {

            }
            // Called so that opening a file always leaves the recorder panel closed and the
            // editing controls enabled.
            this.HideRecorder();
        }

        public void ShowRecorder()
        {
            // Stops playback first, which also clears looping, then disables the transport, slider
            // and waveform input and swaps the output area for the recorder grid. HideRecorder
            // below restores exactly these settings.
            btnStop_Click(null, null);
            this.gridButtons.IsEnabled = false;
            this.rangeSlider.IsEnabled = false;
            this.waveformTimeline.IsEnabled = false;
            this.vbTime.Visibility = System.Windows.Visibility.Collapsed;
            this.gridOutput.Visibility = System.Windows.Visibility.Collapsed;
            this.gridRecorder.Visibility = System.Windows.Visibility.Visible;
        }

        public void HideRecorder()
        {
            this.gridButtons.IsEnabled = true;
            this.rangeSlider.IsEnabled = true;
            this.waveformTimeline.IsEnabled = true;
            this.vbTime.Visibility = System.Windows.Visibility.Visible;
            this.gridOutput.Visibility = System.Windows.Visibility.Visible;
            this.gridRecorder.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void btnOpenRecorder_Click(object sender, RoutedEventArgs e)
        {
            this.ShowRecorder();
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            // The Play and Pause buttons swap visibility, so only the action that currently
            // applies is shown.
            if (NAudioEngine.Instance.CanPlay == true)
            {
                NAudioEngine.Instance.Play();
                this.btnPlay.Visibility = System.Windows.Visibility.Collapsed;
                this.btnPause.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (NAudioEngine.Instance.CanPause == true)
            {
                NAudioEngine.Instance.Pause();
                this.btnPlay.Visibility = System.Windows.Visibility.Visible;
                this.btnPause.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            // Looping is cleared even when the engine reports it cannot stop. Sender and args are
            // not used, so other methods call this with nulls.
            bLoopRegion = false;
            NAudioEngine.Instance.bLoop = false;
            if (NAudioEngine.Instance.CanStop == true)
            {
                NAudioEngine.Instance.Stop();
                NAudioEngine.Instance.ChannelPosition = 0;
                this.clockDisplay.Time = TimeSpan.FromSeconds(0);
                this.btnPlay.Visibility = System.Windows.Visibility.Visible;
                this.btnPause.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            if (this.inputFile == null) return;
            // Length in seconds; zero or negative, such as both thumbs at 0 right after loading,
            // counts as no region.
            double selectedLength = NAudioEngine.Instance.SelectionEnd.TotalSeconds - NAudioEngine.Instance.SelectionBegin.TotalSeconds;
            if (selectedLength <= 0)
            {
                wndMessage MsgWnd = new wndMessage();
                try
                {
                    String xmlFilename = (String)((ComboBoxItem)mainWindow.ctrlOptions.comboLanguage.SelectedItem).Tag;

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlFilename);
                    XmlElement xmlRoot = xmlDoc.DocumentElement;

                    String sMsgNoRegionSelected = xmlRoot.SelectSingleNode("MsgNoRegionSelected").InnerText;
                    MsgWnd.txtMessage.Text = sMsgNoRegionSelected;
                }
                catch (Exception)
                {

                }
                MsgWnd.ShowDialog();
                return;
            }
            bLoopRegion = true;
            NAudioEngine.Instance.bLoop = true;
            // Both fades are cleared and then set only for checked boxes, so an unchecked fade is
            // off for this preview.
            NAudioEngine.Instance.fadeInSeconds = 0.0f;
            NAudioEngine.Instance.fadeOutSeconds = 0.0f;
            if (this.checkFadeIn.IsChecked == true)
            {
                NAudioEngine.Instance.fadeInSeconds = dFadeIn;
            }
            if (this.checkFadeOut.IsChecked == true)
            {
                NAudioEngine.Instance.fadeOutSeconds = dFadeOut;
            }
            // Jumps to the region start so the looping preview begins at the selection rather than
            // at the current position.
            NAudioEngine.Instance.ChannelPosition = NAudioEngine.Instance.SelectionBegin.TotalSeconds;
            if (NAudioEngine.Instance.CanPlay == true)
            {
                NAudioEngine.Instance.Play();
                this.btnPlay.Visibility = System.Windows.Visibility.Collapsed;
                this.btnPause.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void btnSetStart_Click(object sender, RoutedEventArgs e)
        {
            // Marks the current playback position as the region start; the engine notification
            // then updates the text box and lower thumb.
            NAudioEngine.Instance.SelectionBegin = TimeSpan.FromSeconds(NAudioEngine.Instance.ChannelPosition);
        }

        private void btnSetStop_Click(object sender, RoutedEventArgs e)
        {
            NAudioEngine.Instance.SelectionEnd = TimeSpan.FromSeconds(NAudioEngine.Instance.ChannelPosition);
        }

        private void LowerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (bLowerValueChanged == true) return;
            if (bUpperValueChanged == true) return;
            // Either thumb writes both ends, so the engine always gets the full pair, and playback
            // moves to the lower thumb. Any SelectionBegin or SelectionEnd notification this
            // raises moves the thumbs under the guard flags and turns looping on.
            NAudioEngine.Instance.SelectionBegin = TimeSpan.FromSeconds(this.rangeSlider.LowerSlider.Value);
            NAudioEngine.Instance.SelectionEnd = TimeSpan.FromSeconds(this.rangeSlider.UpperSlider.Value);
            NAudioEngine.Instance.ChannelPosition = this.rangeSlider.LowerSlider.Value;
        }

        private void UpperSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (bUpperValueChanged == true) return;
            if (bLowerValueChanged == true) return;
            NAudioEngine.Instance.SelectionBegin = TimeSpan.FromSeconds(this.rangeSlider.LowerSlider.Value);
            NAudioEngine.Instance.SelectionEnd = TimeSpan.FromSeconds(this.rangeSlider.UpperSlider.Value);
            NAudioEngine.Instance.ChannelPosition = this.rangeSlider.LowerSlider.Value;
        }

        private void waveformTimeline_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point controlPosition = e.GetPosition(this.waveformTimeline);
            // Maps the click x position to seconds and clamps it to the file. For example, 150 px
            // on a 600 px wide waveform of a 120 s file gives 30 s.
            double position = (controlPosition.X / waveformTimeline.ActualWidth) * NAudioEngine.Instance.ChannelLength;
            position = Math.Min(NAudioEngine.Instance.ChannelLength, Math.Max(0, position));
            // A click strictly inside the selection while looping keeps the loop. A click outside
            // it, or exactly on a boundary, turns looping off.
            if (position > NAudioEngine.Instance.SelectionBegin.TotalSeconds)
            {
                if (position < NAudioEngine.Instance.SelectionEnd.TotalSeconds)
                {
                    if (NAudioEngine.Instance.bLoop == true)
                        return;
                }
            }
            NAudioEngine.Instance.bLoop = false;
            bLoopRegion = false;
        }

        private void comboFadeIn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while XAML is still loading, before the other named
            // elements are assigned.
            if (!this.IsInitialized) return;
            double fadeIn = 0;
            // Index 0 to 3 gives 0.5, 1.0, 1.5 or 2.0 seconds; any other index, including -1 for
            // no selection, gives 0.
            if (this.comboFadeIn.SelectedIndex == 0) fadeIn = 0.5;
            if (this.comboFadeIn.SelectedIndex == 1) fadeIn = 1.0;
            if (this.comboFadeIn.SelectedIndex == 2) fadeIn = 1.5;
            if (this.comboFadeIn.SelectedIndex == 3) fadeIn = 2.0;
            this.dFadeIn = fadeIn;
            // Both engine fades are recomputed from the two checkboxes, as in every fade handler,
            // so changing one setting never leaves the other stale.
            NAudioEngine.Instance.fadeInSeconds = 0.0f;
            NAudioEngine.Instance.fadeOutSeconds = 0.0f;
            if (this.checkFadeIn.IsChecked == true)
            {
                NAudioEngine.Instance.fadeInSeconds = dFadeIn;
            }

            if (this.checkFadeOut.IsChecked == true)
            {
                NAudioEngine.Instance.fadeOutSeconds = dFadeOut;
            }
        }

        private void comboFadeOut_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guard and index-to-seconds mapping as the fade-in combo.
            if (!this.IsInitialized) return;
            double fadeOut = 0;
            if (this.comboFadeOut.SelectedIndex == 0) fadeOut = 0.5;
            if (this.comboFadeOut.SelectedIndex == 1) fadeOut = 1.0;
            if (this.comboFadeOut.SelectedIndex == 2) fadeOut = 1.5;
            if (this.comboFadeOut.SelectedIndex == 3) fadeOut = 2.0;
            this.dFadeOut = fadeOut;
            NAudioEngine.Instance.fadeInSeconds = 0.0f;
            NAudioEngine.Instance.fadeOutSeconds = 0.0f;
            if (this.checkFadeIn.IsChecked == true)
            {
                NAudioEngine.Instance.fadeInSeconds = dFadeIn;
            }

            if (this.checkFadeOut.IsChecked == true)
            {
                NAudioEngine.Instance.fadeOutSeconds = dFadeOut;
            }
        }

        private void checkFadeIn_Click(object sender, RoutedEventArgs e)
        {
            // Toggling either checkbox applies or removes its fade at once, using the last length
            // chosen in its combo.
            NAudioEngine.Instance.fadeInSeconds = 0.0f;
            NAudioEngine.Instance.fadeOutSeconds = 0.0f;
            if (this.checkFadeIn.IsChecked == true)
            {
                NAudioEngine.Instance.fadeInSeconds = dFadeIn;
            }

            if (this.checkFadeOut.IsChecked == true)
            {
                NAudioEngine.Instance.fadeOutSeconds = dFadeOut;
            }
        }

        private void checkFadeOut_Click(object sender, RoutedEventArgs e)
        {
            NAudioEngine.Instance.fadeInSeconds = 0.0f;
            NAudioEngine.Instance.fadeOutSeconds = 0.0f;
            if (this.checkFadeIn.IsChecked == true)
            {
                NAudioEngine.Instance.fadeInSeconds = dFadeIn;
            }

            if (this.checkFadeOut.IsChecked == true)
            {
                NAudioEngine.Instance.fadeOutSeconds = dFadeOut;
            }
        }

        private void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            if (this.inputFile == null) return;

            // Check that a region is selected, and warn if it is longer than 30 secs
            double selectedLength = NAudioEngine.Instance.SelectionEnd.TotalSeconds - NAudioEngine.Instance.SelectionBegin.TotalSeconds;
            if (selectedLength <= 0)
            {
                wndMessage MsgWnd = new wndMessage();
                try
                {
                    String xmlFilename = (String)((ComboBoxItem)mainWindow.ctrlOptions.comboLanguage.SelectedItem).Tag;

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlFilename);
                    XmlElement xmlRoot = xmlDoc.DocumentElement;

                    String sMsgNoRegionSelected = xmlRoot.SelectSingleNode("MsgNoRegionSelected").InnerText;
                    MsgWnd.txtMessage.Text = sMsgNoRegionSelected;
                }
                catch (Exception)
                {

                }
                MsgWnd.ShowDialog();
                return;
            }
            // Regions longer than 30 s get a Continue/Cancel prompt instead of an OK dialog.
            if(selectedLength > 30)
            {
                wndMessage MsgWnd = new wndMessage();
                MsgWnd.btnOK.Visibility = System.Windows.Visibility.Collapsed;
                MsgWnd.btnContinue.Visibility = System.Windows.Visibility.Visible;
                MsgWnd.btnCancel.Visibility = System.Windows.Visibility.Visible;
                try
                {
                    String xmlFilename = (String)((ComboBoxItem)mainWindow.ctrlOptions.comboLanguage.SelectedItem).Tag;

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlFilename);
                    XmlElement xmlRoot = xmlDoc.DocumentElement;

                    String sMsgMaximumDuration = xmlRoot.SelectSingleNode("MsgMaximumDuration").InnerText;
                    MsgWnd.txtMessage.Text = sMsgMaximumDuration;
                }
                catch (Exception)
                {

                }
                // Only an explicit false result cancels; a null dialog result continues with the
                // conversion.
                if (MsgWnd.ShowDialog() == false) return;
            }

            FileInfo fi = new FileInfo(this.inputFile);
            // The save dialog's suggested name is the input file's name without its extension.
            string fileNameBase = fi.Extension == "" ? fi.Name : fi.Name.Replace(fi.Extension, "");

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = fileNameBase;
            // Combo index 0 to 3 picks the default extension and filter; any other index leaves
            // the dialog's defaults.
            if (comboFormat.SelectedIndex == 0)
            {
                sfd.DefaultExt = "m4a";
                sfd.Filter = "*.m4a|*.m4a";
            }
            if (comboFormat.SelectedIndex == 1)
            {
                sfd.DefaultExt = "m4r";
                sfd.Filter = "*.m4r|*.m4r";
            }
            if (comboFormat.SelectedIndex == 2)
            {
                sfd.DefaultExt = "mp4";
                sfd.Filter = "*.mp4|*.mp4";
            }
            if (comboFormat.SelectedIndex == 3)
            {
                sfd.DefaultExt = "wma";
                sfd.Filter = "*.wma|*.wma";
            }

            if ((lastOutputFolder != null) && System.IO.Directory.Exists(lastOutputFolder))
                sfd.InitialDirectory = lastOutputFolder;
            if (sfd.ShowDialog() != true) return;
            FileInfo fo = new FileInfo(sfd.FileName);
            string folderName = fo.DirectoryName;
            // The chosen extension is removed and replaced below by the one for the selected
            // format.
            string filename = fo.Name.Replace(fo.Extension, "");
            lastOutputFolder = fo.DirectoryName;

            MFManagedEncode.MediaFoundation.AudioFormat audioFormat = null;
            string extension = null;
            // Default set before the index checks, so an index outside 0 to 3 still yields a
            // format and the "mp4" extension.
            audioFormat = new MFManagedEncode.MediaFoundation.AudioFormat("00001610-0000-0010-8000-00aa00389b71");
            extension = "mp4";
            if (comboFormat.SelectedIndex == 0)
            {
                audioFormat = new MFManagedEncode.MediaFoundation.AudioFormat("00001610-0000-0010-8000-00aa00389b71");
                extension = "m4a";
            }
            if (comboFormat.SelectedIndex == 1)
            {
                audioFormat = new MFManagedEncode.MediaFoundation.AudioFormat("00001610-0000-0010-8000-00aa00389b71");
                // The ringtone choice writes a doubled extension: choosing "tone.m4r" produces
                // "tone.m4r.m4a".
                extension = "m4r.m4a";
            }
            if (comboFormat.SelectedIndex == 2)
            {
                audioFormat = new MFManagedEncode.MediaFoundation.AudioFormat("00001610-0000-0010-8000-00aa00389b71");
                extension = "mp4";
            }
            if (comboFormat.SelectedIndex == 3)
            {
                audioFormat = new MFManagedEncode.MediaFoundation.AudioFormat("00000161-0000-0010-8000-00aa00389b71");
                extension = "wma";
            }

            uint kbps = (uint)this.sliderQuality.Value;
            // The slider value is in kilobits per second; 128 gives 128000 / 8 = 16000 bytes per
            // second, computed in unsigned integers.
            audioFormat.AvgBytePerSecond = (kbps * 1000) / 8;

            string outputURL = System.IO.Path.Combine(folderName, filename + "." + extension);
            this.outputFile = outputURL;

            Dictionary<String, Object> encodeDetails = new Dictionary<string, object>();
            encodeDetails.Add("InputURL", this.inputFile);
            encodeDetails.Add("OutputURL", outputURL);
            encodeDetails.Add("OutputExtension", extension);
            // Seconds are converted to 100-nanosecond ticks, so 12.5 s becomes 125,000,000.
            // Convert.ToUInt64 rounds to the nearest value and throws OverflowException for a
            // negative value.
            encodeDetails.Add("StartTime", Convert.ToUInt64(NAudioEngine.Instance.SelectionBegin.TotalSeconds * TimeSpan.TicksPerSecond));
            encodeDetails.Add("EndTime", Convert.ToUInt64(NAudioEngine.Instance.SelectionEnd.TotalSeconds * TimeSpan.TicksPerSecond));
            // Fades are passed as 0 unless their checkbox is checked, the same rule the preview
            // follows.
            double fadeIn = 0;
            double fadeOut = 0;
            if (this.checkFadeIn.IsChecked == true)
            {
                fadeIn = dFadeIn;
            }
            if (this.checkFadeOut.IsChecked == true)
            {
                fadeOut = dFadeOut;
            }
            encodeDetails.Add("FadeIn", fadeIn);
            encodeDetails.Add("FadeOut", fadeOut);
            encodeDetails.Add("AudioFormat", audioFormat);
            // Playback is stopped, looping cleared and position rewound before encoding begins.
            this.btnStop_Click(null, null);
            wndConvert wndc = new wndConvert();
            // The encoder receives the job through these string keys, so renaming one changes what
            // StartEncode is handed. The encode is started before the modal window is shown.
            wndc.StartEncode(encodeDetails);
            wndc.ShowDialog();
        }
    }
}
