using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;

namespace win_elite_csharp
{
    public static class ProgressBarExtensions
    {
        static TimeSpan duration = TimeSpan.FromMilliseconds(500);
        static TimeSpan Endduration = TimeSpan.FromMilliseconds(10);

        public static void SetPercent(this ProgressBar progressBar, double percentage, bool Finish = false)
        {
            if (!Finish)
            {
                var ani = new DoubleAnimation(percentage, duration);
                progressBar.BeginAnimation(ProgressBar.ValueProperty, ani);
            }
            else
            {

                var ani = new DoubleAnimation(percentage, Endduration);
                progressBar.BeginAnimation(ProgressBar.ValueProperty, ani);
            }


        }
    }
}
