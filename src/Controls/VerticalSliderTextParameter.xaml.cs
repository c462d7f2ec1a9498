/*
 * Upright version of the slider-and-text parameter. The slider's value is shown as text rounded to
 * the tick step's decimals, and text confirmed by the button is parsed back into the slider.
 * Beyond the initial SetProperties, UpdateParameterLabel and SetSliderProperties change the label
 * and range later, and PartsVisible, EnableParameter and ResetParameter control which parts show
 * and respond.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EcuSimulator.Utilities;
using static EcuSimulator.Utilities.Utils;

namespace EcuSimulator.Controls
{
	/// <summary>
	/// Interaction logic for VerticalSliderTextParameter.xaml
	/// </summary>
	public partial class VerticalSliderTextParameter : UserControl
	{
		public VerticalSliderTextParameter()
		{
			InitializeComponent();
		}

		private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Input that fails the NumberInput pattern is swallowed by marking the event handled.
			e.Handled = !NumberInput.IsMatch(e.Text);
		}

		public void SetProperties(SliderTextProperties props)
		{
			SliderValue.Minimum = props.SliderMin;
			SliderValue.Maximum = props.SliderMax;
			SliderValue.Value = props.SliderDefaultValue;
			SliderValue.TickFrequency = props.SliderTickFreq;
			// The slider's ValueChanged above formatted with the previous tick step, so the text
			// is written again here with the new one.
			DisplayText(SliderValue, null);
			ParameterLabel.Content = props.LabelContent;
		}

		public void UpdateParameterLabel(string newLabel)
		{
			ParameterLabel.Content = newLabel;
		}

		/// <summary>
		/// Value is assigned after both bounds, so the slider coerces it against the new range and
		/// not the old one.
		/// </summary>
		public void SetSliderProperties(double min, double value, double max)
		{
			SliderValue.Minimum = min;
			SliderValue.Maximum = max;
			SliderValue.Value = value;
		}

		public void PartsVisible(bool text, bool slider, bool button, bool label)
		{
			TextLabel.Visibility = (text) ? Visibility.Visible : Visibility.Collapsed;
			SliderValue.Visibility = (slider) ? Visibility.Visible : Visibility.Collapsed;
			ButtonAction.Visibility = (button) ? Visibility.Visible : Visibility.Collapsed;
			ParameterLabel.Visibility = (label) ? Visibility.Visible : Visibility.Collapsed;
		}

		public void OnTextInput(object sender, RoutedEventArgs e)
		{
			// A parse failure shows the range message and keeps the old value. An out-of-range
			// number is coerced to the nearest bound by the slider.
			if (Double.TryParse((sender as TextBox).Text, out double value))
			{
				SliderValue.Value = value;
			}
			else
			{
				MessagePrompts.ShowRangeErrorMessage(SliderValue.Minimum, SliderValue.Maximum);
			}
		}

		public void LoseFocus(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				(sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
		}

		/// <summary>
		/// The sender must be a Slider. The args are unused, which lets SetProperties pass null.
		/// </summary>
		public void DisplayText(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			decimal dec = (decimal)(sender as Slider).TickFrequency;
			var flags = decimal.GetBits(dec)[3];
			byte[] flagBytes = BitConverter.GetBytes(flags);
			// The decimal's scale sits in byte 2 of its flags word and counts the digits after the
			// point. A step of 0.5 gives scale 1 and the format "{0:0.0}".
			int scale = flagBytes[2];

			switch (scale)
			{
				case 0:
					TextLabel.Text = string.Format("{0:0}", (sender as Slider).Value);
					break;
				case 1:
					TextLabel.Text = string.Format("{0:0.0}", (sender as Slider).Value);
					break;
				case 2:
					TextLabel.Text = string.Format("{0:0.00}", (sender as Slider).Value);
					break;
				// Steps with three or more decimal places all show three decimals.
				default:
					TextLabel.Text = string.Format("{0:0.000}", (sender as Slider).Value);
					break;
			}
		}

		public void EnableParameter(bool b)
		{
			TextLabel.IsEnabled = b;
			SliderValue.IsEnabled = b;
			ButtonAction.IsEnabled = b;
		}

		public void ResetParameter()
		{
			// If zero lies outside the slider's range, the slider coerces the value to the nearer
			// bound.
			SliderValue.Value = 0;
			EnableParameter(true);
		}

		public void ButtonAction_Clicked(object sender, RoutedEventArgs e)
		{
			OnTextInput(TextLabel, e);
		}
	}
}
