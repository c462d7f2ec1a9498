/*
 * Shows one script action as a row of text. SetActionValues fills in the action, parameter and
 * value and blanks the time to "--:--", and SetTimeStamp later records when the action ran.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EcuSimulator.Controls
{
    /// <summary>
    /// Interaction logic for ActionProgressControl.xaml
    /// </summary>
    public partial class ActionProgressControl : UserControl
    {
        public DateTime ActionTimeStamp { get; private set; }

        public ActionProgressControl()
        {
            InitializeComponent();
        }

        public void SetActionValues(string action, string parameter, double value)
        {
            Action.Text = action;
            Parameter.Text = parameter;
            // The value is formatted with the current culture, so the decimal separator can differ
            // between machines.
            Value.Text = value.ToString();
            TimeStamp.Text = "--:--";
        }

        public void SetTimeStamp(DateTime now)
        {
            // The stored stamp is separate from the shown text, because SetActionValues resets
            // only the text.
            ActionTimeStamp = now;
            TimeStamp.Text = now.ToString("HH:mm:ss");
        }
    }
}
