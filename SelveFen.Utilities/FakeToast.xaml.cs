/*
 * Shows a toast-like message panel that hides itself after a timeout. One DispatcherTimer drives
 * it: the constructor starts a 5000 ms countdown, AddToast fills the text, shows the control and
 * restarts the countdown, and each tick stops the timer and collapses the control.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

namespace SelveFen.Utilities
{
    public partial class FakeToast : UserControl
    {
        private DispatcherTimer dt = null;

        public FakeToast()
        {
            InitializeComponent();

            dt = new DispatcherTimer();
            dt.Interval = TimeSpan.FromMilliseconds(5000);
            dt.Tick += new EventHandler(dt_Tick);
            dt.Start();
        }

        //Timer complete
        void dt_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each countdown fire once, so the panel stays hidden until the
            // next AddToast restarts it.
            dt.Stop();
            Visibility = Visibility.Collapsed;
        }

        //Add toast
        public void AddToast(string fromWho, string data)
        {
            AddToast(fromWho, data, 5000);
        }

        //Add toast
        public void AddToast(string fromWho, string data, int intervalMs)
        {
            dt.Interval = TimeSpan.FromMilliseconds(intervalMs);
            dt.Stop();
            textBlockTime.Visibility = Visibility.Collapsed;
            textBlockData.Text = data;
            textBlockFrom.Text = fromWho;
            Visibility = Visibility.Visible;
            dt.Start();
        }
    }
}
