using System.Windows;

namespace EcuSimulator.Utilities
{
    /// <summary>
    /// Contains a collection of prompts for when the user makes an error.
    /// </summary>
    public static class MessagePrompts
    {
        /// <summary>
        /// Displays a message on app startup asking the user to set the ECU Address and VIN.
        /// </summary>
        public static void ShowStartApplicationMessage()
        {
            // Modal with an empty caption; the calling thread waits until the user presses OK.
            MessageBox.Show(
                "To continue use of this application, please set the ECU Address and VIN and press START.",
                "",
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Displays an error message displaying a min/max range that a value must be between.
        /// </summary>
        /// <typeparam name="T">The type of the min and max values.</typeparam>
        /// <param name="min">The minimum value the user must use.</param>
        /// <param name="max">The maximum value the user must use.</param>
        public static void ShowRangeErrorMessage<T>(T min, T max)
        {
            // min and max are joined by string concatenation, so they appear in their ToString
            // form for the current culture. A null bound shows as nothing.
            MessageBox.Show(
                "Please enter a valid number between " + min + " and " + max,
                "",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Displays an error with a custom message.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <param name="title">the title text.</param>
        public static void ShowGenericErrorMessage(string message, string title = "")
        {
            // Modal; title defaults to an empty caption, and the caller waits until OK is pressed.
            MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
