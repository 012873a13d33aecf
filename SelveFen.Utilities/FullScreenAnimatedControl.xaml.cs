/*
 * Shows an image over the screen with the Grow storyboard and an optional sound, then hides
 * itself. Display sets the image, makes the control visible and starts Grow; Grow_Completed
 * collapses it again.
 */
using System;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using SelveFen.Utilities;


namespace SelveFen.Utilities
{
    public partial class FullScreenAnimatedControl : UserControl
    {
        /// <summary>
        /// Static, so one Utility serves every instance for loading images and playing sounds.
        /// </summary>
        static Utility u = new Utility();
        public FullScreenAnimatedControl()
        {
            InitializeComponent();
        }

        public void Display(string imageFile, string audioFile)
        {
            image1.Source = u.FromContentToImageSource(imageFile);
            this.Visibility = System.Windows.Visibility.Visible;
            this.Grow.Begin();
            if (audioFile != null)
                u.PlaySound(audioFile);
        }

        private void Grow_Completed(object sender, EventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
