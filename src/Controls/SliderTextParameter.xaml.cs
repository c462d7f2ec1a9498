/*
 * Pairs a slider with a text box so one numeric parameter can be set either way. The slider's
 * value is echoed as text with as many decimals as its tick step has, and typed text confirmed by
 * the button is parsed back into the slider. PartsVisible and EnableParameter show, hide or
 * disable the parts.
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
	/// Interaction logic for SliderTextParameter.xaml
	/// </summary>
	public partial class SliderTextParameter : UserControl
	{
		public SliderTextParameter()
		{
			InitializeComponent();
		}

		private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// A typed chunk that fails the NumberInput pattern is marked handled, so it never
			// reaches the text box.
			e.Handled = !NumberInput.IsMatch(e.Text);
		}

		public void SetProperties(SliderTextProperties props)
		{
			SliderValue.Minimum = props.SliderMin;
			SliderValue.Maximum = props.SliderMax;
			SliderValue.Value = props.SliderDefaultValue;
			SliderValue.TickFrequency = props.SliderTickFreq;
			// The ValueChanged above used the old tick step, so the text is rewritten here with the
			// new one.
			DisplayText(SliderValue, null);
			ParameterLabel.Content = props.LabelContent;
		}

		public void PartsVisible(bool textFieldVisible, bool sliderVisible, bool actionButtonVisible, bool textlabelVisible)
		{
			TextLabel.Visibility = (textFieldVisible) ? Visibility.Visible : Visibility.Collapsed;
			SliderValue.Visibility = (sliderVisible) ? Visibility.Visible : Visibility.Collapsed;
			ButtonAction.Visibility = (actionButtonVisible) ? Visibility.Visible : Visibility.Collapsed;
			ParameterLabel.Visibility = (textlabelVisible) ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Text that does not parse as a double shows the range message and leaves the slider
		/// unchanged. A parsed number outside the range is coerced to Minimum or Maximum by the
		/// slider.
		/// </summary>
		public void OnTextInput(object sender, RoutedEventArgs e)
		{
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
		/// The sender must be a Slider. The event args are not read, which lets SetProperties pass
		/// null.
		/// </summary>
		public void DisplayText(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			decimal dec = (decimal)(sender as Slider).TickFrequency;
			var flags = decimal.GetBits(dec)[3];
			byte[] flagBytes = BitConverter.GetBytes(flags);
			// Byte 2 of the decimal's flags word holds its scale. A step of 0.25 gives scale 2 and
			// two decimals; a step of 1 gives scale 0 and none.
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
				// Any scale above 2 is shown with three decimals.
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
			SliderValue.Value = 0;
			EnableParameter(true);
		}

		public void ButtonAction_Clicked(object sender, RoutedEventArgs e)
		{
			OnTextInput(TextLabel, e);
		}
	}
}
