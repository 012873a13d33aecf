/*
 * Lets the player attach a name to a finished score and store it. The score arrives as the 'score'
 * query value, which must parse as an int; Button_Click refuses an empty name, otherwise adds the
 * entry to HighScore.Current and navigates back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

using SelveFen.Utilities;

namespace SelveFen.Utilities
{

    public partial class HighScorePage : PhoneApplicationPage
    {
        int highScore = 0;
        // Constructor
        public HighScorePage()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (textBox1.Text.Length == 0)
                MessageBox.Show("Please enter name");
            else
            {
                HighScore.Current.AddScore(highScore, textBox1.Text);
                NavigationService.GoBack();
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            String s = NavigationContext.QueryString["score"];
            highScore = int.Parse(s);
            score.Text = s;
        }
    }
}
