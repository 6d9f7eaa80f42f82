using System;
using System.IO;
using System.Windows.Controls;

namespace MobileTones
{
    /// <summary>
    /// Interaction logic for ucOptions.xaml
    /// </summary>
    public partial class ucOptions : UserControl
    {
        public ucOptions()
        {
            InitializeComponent();

            // One item per language file beside the program. The Tag holds the full path, so the
            // file is found from whatever folder the program is started.
            string languageFolder = Path.Combine(AppContext.BaseDirectory, "Languages");
            foreach (string languageFile in Directory.GetFiles(languageFolder, "*.xml"))
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = Path.GetFileNameWithoutExtension(languageFile);
                item.Tag = languageFile;
                this.comboLanguage.Items.Add(item);
            }
            this.comboLanguage.SelectedIndex = 0;
        }
    }
}
