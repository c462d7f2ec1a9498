/*
 * Displays one run-script step as four text fields: action, parameter, value and time.
 */
using System.Windows;
using System.Windows.Controls;

namespace EcuSimulator.Controls
{
    /// <summary>
    /// Interaction logic for RunScriptListControl.xaml
    /// </summary>
    public partial class RunScriptListControl : UserControl
    {
        public RunScriptListControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor, which keeps the label
        /// text from the XAML. This constructor runs only when at least one argument is given.
        /// </summary>
        public RunScriptListControl(string action = "", string param = "", string value = "", string time = "")
        {
            InitializeComponent();
            ActionLabel.Text = action;
            ParamLabel.Text = param;
            ValueLabel.Text = value;
            TimeLabel.Text = time;
        }
    }
}
