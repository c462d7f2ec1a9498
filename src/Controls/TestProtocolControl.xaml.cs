/*
 * Protocol control that implements IProtocolControl. The constructor runs InitializeComponent and
 * then InitializeHoursAndDist. The interface methods for auto-update, driving scripts, saving and
 * stopping threads have empty bodies, so calling them has no effect.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using EcuSimulator.Interfaces;
using EcuSimulator.Utilities;
using static EcuSimulator.Utilities.Utils;


namespace EcuSimulator.Controls
{
    /// <summary>
    /// Interaction logic for TestProtocolControl.xaml
    /// </summary>
    public partial class TestProtocolControl : UserControl, IProtocolControl
    {
        public TestProtocolControl()
        {
	        InitializeComponent();
	        InitializeHoursAndDist();
        }

        private void InitializeHoursAndDist()
        {
        }

        public void InitAutoUpdateThread()
        {
        }
#region Driving script method

        public void RunDriverScript(DrivingScript script)
		{
		}
#endregion

        public void SaveParameters()
        {
        }

		#region Button Events

		/// <summary>
		/// A mouse event on a slider only writes a debug trace line.
		/// </summary>
		private void SliderClickEvent(object sender, MouseEventArgs e)
		{
			Debug.WriteLine("Slider Not Selected");
		}


		#endregion

        public void StopAllThreads()
        {
        }
    }
}
