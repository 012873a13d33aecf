/*
 * User control whose code only loads its XAML layout; it has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace SelveFen.IM.Direct.Phone
{
    public partial class OnlineStatus : UserControl
    {
        public OnlineStatus()
        {
            InitializeComponent();
        }
    }
}
