/*
 * Modal text prompt. The constructor sets the title, message and starting text, and the buttons
 * set DialogResult, which closes the window and returns from ShowDialog. Input then reads the text
 * box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EcuSimulator.DialogWindows
{
    /// <summary>
    /// Interaction logic for InputDialog.xaml
    /// </summary>
    public partial class InputDialog : Window
    {

        public string Input 
        {
            // Reads the text box directly, so it returns the typed text even after Cancel.
            get { return CommentTxt.Text; }
        }

        public InputDialog()
        {
            InitializeComponent();
        }

        public InputDialog(string title, string message, string defaultText="")
        {
            InitializeComponent();
            Title = title;
            DialogMessage.Content = message;
            CommentTxt.Text = defaultText;
        }

        private void OnWindowRendered(object sender, EventArgs e)
        {
            // Selecting the default text before focusing means the first keystroke replaces it.
            CommentTxt.SelectAll();
            CommentTxt.Focus();
        }

        private void OnSubmit_Clicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnCancel_Clicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
