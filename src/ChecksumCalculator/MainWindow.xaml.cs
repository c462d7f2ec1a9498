/*
 * Splits DataInput into hex byte tokens, stops with a message at the first bad token or when no
 * bytes are given, and otherwise shows the CRC of all the bytes in CrcResult.
 */
using System;
using System.Globalization;
using System.Windows;
using EcuSimulator.Utilities;

namespace ChecksumCalculator
{
    /// <summary>
    /// Computes the CRC-32/MPEG-2 that the simulator frames carry, over hex bytes typed or pasted
    /// as the traces print them, such as $A0$AE$FF.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Calculate_Clicked(object sender, RoutedEventArgs e)
        {
            // Cleared first so that a rejected input never leaves the previous result showing.
            CrcResult.Text = "";
            // The '$' separator lets a trace such as $A0$AE$FF split into A0, AE and FF.
            string[] tokens = DataInput.Text.Split(new char[] { ' ', '-', '$', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            uint[] data = new uint[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                byte value;
                // The length test rejects tokens such as 00A0, which TryParse with HexNumber would
                // otherwise accept as the byte A0.
                if (tokens[i].Length > 2 || !byte.TryParse(tokens[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                {
                    MessagePrompts.ShowGenericErrorMessage("\"" + tokens[i] + "\" is not a hex byte. Please enter bytes such as A0 AE FF.");
                    return;
                }
                data[i] = value;
            }
            if (data.Length == 0)
            {
                MessagePrompts.ShowGenericErrorMessage("Please enter at least one hex byte.");
                return;
            }
            // X8 gives eight uppercase digits with leading zeros, so 0x0376E6E7 shows as 0376E6E7.
            CrcResult.Text = BufferHandler.CRC32_MPEG_2(data, data.Length).ToString("X8");
        }
    }
}
