// Stand-in for ToastContentBuilder of the package Microsoft.Toolkit.Uwp.Notifications, whose
// .NET Framework build needs Microsoft.Windows.SDK.Contracts, which no registry here serves.
// It holds the two members SendDataHandler calls and writes the notification's lines where the
// program writes its traces.
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastContentBuilder
    {
        private readonly List<string> lines = new List<string>();

        public ToastContentBuilder AddText(string text)
        {
            lines.Add(text);
            return this;
        }

        public void Show()
        {
            Debug.WriteLine("Notification: " + string.Join("\n", lines));
        }
    }
}
