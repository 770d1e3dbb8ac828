/*
 * A dialog offering up to three Revit versions as buttons, newest first. Clicking one stores its
 * four-digit year in _selectVersion and closes the dialog with DialogResult true, which callers
 * check before they read the year.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TorleTor.RevitTool
{
    /// <summary>
    /// SelectRevitVersion.xaml 的交互逻辑
    /// </summary>
    public partial class SelectRevitVersion : Window
    {
        public string _selectVersion = "";
        private List<string> _validVersions = new List<string>();
        /// <summary>
        /// Copies the given versions and sorts them as strings in ascending order, so the newest
        /// year is last.
        /// </summary>
        public SelectRevitVersion(List<string> versions)
        {
            InitializeComponent();
            foreach (string eleVersion in versions)
            {
                _validVersions.Add(eleVersion);
            }
            _validVersions.Sort();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // At most three buttons exist; with more than three versions they show the newest
            // three, and with none the dialog is left unchanged.
            if (_validVersions.Count >= 3)
            {
                Button1.Content = "Revit" + _validVersions[_validVersions.Count - 1];
                Button2.Content = "Revit" + _validVersions[_validVersions.Count - 2];
                Button3.Content = "Revit" + _validVersions[_validVersions.Count - 3];
            }
            else if (_validVersions.Count == 2)
            {
                Button1.Content = "Revit" + _validVersions[1];
                Button2.Content = "Revit" + _validVersions[0];
                Button3.Visibility = Visibility.Hidden;
                // The window shrinks by each hidden button's height so no empty row remains.
                this.Height = this.Height - Button3.Height;
            }
            else if (_validVersions.Count == 1)
            {
                Button1.Content = "Revit" + _validVersions[0];
                Button2.Visibility = Visibility.Hidden;
                Button3.Visibility = Visibility.Hidden;
                this.Height = this.Height - Button2.Height;
                this.Height = this.Height - Button3.Height;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Takes the last four characters of the button text, turning "Revit2017" into "2017".
            _selectVersion = ((Button)sender).Content.ToString();//"Revit2017"
            _selectVersion = _selectVersion.Substring(_selectVersion.Length - 4, 4);
            // Closing the dialog any other way leaves DialogResult not true and _selectVersion
            // empty.
            DialogResult = true;
            Close();
        }
    }
}
