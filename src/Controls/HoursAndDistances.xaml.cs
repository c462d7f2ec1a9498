/*
 * Builds a horizontal row of SliderTextParameter controls from a set of properties. Each control
 * is added both to ParametersPanel for display and to a list that callers reach through
 * ParameterControls, so the list and the panel keep the same order.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EcuSimulator.Utilities;

namespace EcuSimulator.Controls
{
    /// <summary>
    /// Interaction logic for HoursAndDistances.xaml
    /// </summary>
    public partial class HoursAndDistances : UserControl
    {
        public List<SliderTextParameter> ParameterControls { get { return _parameters; } }

        private List<SliderTextParameter> _parameters = new List<SliderTextParameter>();

        public HoursAndDistances()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each call appends and removes nothing already added; an empty argument adds nothing.
        /// </summary>
        public void InitializeParameters(params SliderTextProperties[] properties)
        {
            for (int i = 0; i < properties.Length; i++)
            {
                SliderTextParameter param = new SliderTextParameter();
                // Every control except the last gets a right margin of 40 as a gap. With three
                // properties, the first two get the gap and the third gets none.
                param.Margin = (i < properties.Length - 1) ? new Thickness(0, 0, 40, 0) : new Thickness(0);
                param.SetProperties(properties[i]);
                _parameters.Add(param);
                ParametersPanel.Children.Add(param);
            }
        }
    }
}
