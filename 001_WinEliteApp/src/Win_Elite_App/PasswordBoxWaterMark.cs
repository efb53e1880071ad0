/*
 * Attached properties that let a PasswordBox publish its password length for styles and triggers
 * to read. Setting IsMonitoring applies the application's TSPasswordBox style and subscribes or
 * unsubscribes the PasswordChanged handler. That handler reapplies the style and copies
 * Password.Length into PasswordLength.
 */
using System.Windows;
using System.Windows.Controls;

namespace Win_Elite_App
{
	public class PasswordBoxWaterMark : DependencyObject
	{
		public static readonly DependencyProperty IsMonitoringProperty = DependencyProperty.RegisterAttached(
		   "IsMonitoring", typeof(bool), typeof(PasswordBoxWaterMark), new UIPropertyMetadata(false, OnIsMonitoringChanged));
		/// <summary>
		/// PasswordBox.Password is not a dependency property, so this length is what bindings can
		/// see. It starts at 0 and changes only on PasswordChanged.
		/// </summary>
		public static readonly DependencyProperty PasswordLengthProperty = DependencyProperty.RegisterAttached(
			"PasswordLength", typeof(int), typeof(PasswordBoxWaterMark), new UIPropertyMetadata(0));

		public static bool GetIsMonitoring(DependencyObject obj) { return (bool)obj.GetValue(IsMonitoringProperty); }
		public static void SetIsMonitoring(DependencyObject obj, bool value) { obj.SetValue(IsMonitoringProperty, value); }

		public static int GetPasswordLength(DependencyObject obj) { return (int)obj.GetValue(PasswordLengthProperty); }
		public static void SetPasswordLength(DependencyObject obj, int value) { obj.SetValue(PasswordLengthProperty, value); }

		static void OnIsMonitoringChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			PasswordBox pb = d as PasswordBox;
			if (pb != null)
			{
				Application application = Application.Current;
				// FindResource throws if TSPasswordBox is not in the resources, so the null check
				// only covers a resource that is not a Style.
				Style style = application.FindResource("TSPasswordBox") as Style;
				if (style != null)
				{
					pb.Style = style;
				}

				if ((bool)e.NewValue)
				{
					pb.PasswordChanged += PasswordChanged;
				}

				else
				{
					pb.PasswordChanged -= PasswordChanged;
				}
			}
		}

		static void PasswordChanged(object sender, RoutedEventArgs e) {
			PasswordBox pb = sender as PasswordBox;
			if (pb != null) {
				Application application = Application.Current;
				Style style = application.FindResource("TSPasswordBox") as Style;
				pb.Style = style;
				SetPasswordLength(pb, pb.Password.Length);
			}
		}
	}
}
