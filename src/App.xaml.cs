using System.Windows;

namespace EcuSimulator
{
    /// <summary>
    /// Starts on the licence check, which opens MainWindow only when the licence passes.
    /// </summary>
    public partial class App : Application
    {
    }
}
