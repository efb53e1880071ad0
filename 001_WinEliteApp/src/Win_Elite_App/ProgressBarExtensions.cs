/*
 * Moves a WPF ProgressBar's Value to a target by animation rather than by assignment, over 500 ms
 * normally or 10 ms when setImmediately is true.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;

namespace Win_Elite_App
{
    public static class ProgressBarExtensions
    {
        static TimeSpan duration = TimeSpan.FromMilliseconds(500);
        static TimeSpan Endduration = TimeSpan.FromMilliseconds(10);

        public static void SetPercent(this ProgressBar progressBar, double percentage, bool setImmediately = false)
        {
            if (!setImmediately)
            {
                var ani = new DoubleAnimation(percentage, duration);
                progressBar.BeginAnimation(ProgressBar.ValueProperty, ani);
            }
            else
            {

                // Even the immediate case animates, because an earlier animation holds its end
                // value and would keep overriding a plain Value assignment.
                var ani = new DoubleAnimation(percentage, Endduration);
                progressBar.BeginAnimation(ProgressBar.ValueProperty, ani);
            }


        }
    }
}
