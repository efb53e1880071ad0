// A small stand-in for the Xceed WPF toolkit (extra WPF controls), written from the program's
// calls: only the members the program uses. BusyIndicator shows its BusyContent over its content
// while IsBusy; DateTimeUpDown is a text box with up/down buttons for a DateTime? Value.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>Shows its content; while IsBusy, covers it with a pale layer that takes the
    /// mouse, and shows BusyContent with a moving bar in the middle.</summary>
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            "IsBusy", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            "BusyContent", typeof(object), typeof(BusyIndicator), new PropertyMetadata("Please wait..."));

        public BusyIndicator()
        {
            Focusable = false;

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            content.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentTemplateProperty));

            FrameworkElementFactory busyContent = new FrameworkElementFactory(typeof(ContentPresenter));
            busyContent.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busyContent.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));

            FrameworkElementFactory bar = new FrameworkElementFactory(typeof(ProgressBar));
            bar.SetValue(ProgressBar.IsIndeterminateProperty, true);
            bar.SetValue(FrameworkElement.HeightProperty, 8.0);
            bar.SetValue(FrameworkElement.WidthProperty, 140.0);
            bar.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 0));

            FrameworkElementFactory stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.AppendChild(busyContent);
            stack.AppendChild(bar);

            FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border));
            box.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(Border.BackgroundProperty, Brushes.White);
            box.SetValue(Border.BorderBrushProperty, Brushes.Gray);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(Border.PaddingProperty, new Thickness(16, 12, 16, 12));
            box.AppendChild(stack);

            FrameworkElementFactory overlay = new FrameworkElementFactory(typeof(Grid));
            overlay.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)));
            // The overlay appears as soon as IsBusy turns true, whereas the toolkit's
            // BusyIndicator first waits its DisplayAfter time, a tenth of a second by default.
            overlay.SetBinding(VisibilityProperty, new Binding("IsBusy")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            overlay.AppendChild(box);

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(content);
            root.AppendChild(overlay);
            Template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = root };
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }
    }

    public enum DateTimeFormat
    {
        FullDateTime,
        Custom
    }

    /// <summary>A text box showing Value (with FormatString when Format is Custom, in CultureInfo)
    /// and up/down buttons. The buttons and the Up/Down keys step the part of the value under the
    /// caret (hour, minute, AM/PM, ...); typed text is taken on Enter or when focus leaves.</summary>
    public class DateTimeUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(DateTime?), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register(
            "Format", typeof(DateTimeFormat), typeof(DateTimeUpDown),
            new PropertyMetadata(DateTimeFormat.FullDateTime, OnFormatChanged));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(DateTimeUpDown), new PropertyMetadata(null, OnFormatChanged));

        public static readonly DependencyProperty CultureInfoProperty = DependencyProperty.Register(
            "CultureInfo", typeof(CultureInfo), typeof(DateTimeUpDown),
            new PropertyMetadata(CultureInfo.CurrentCulture, OnFormatChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(DateTimeUpDown));

        private TextBox text;

        public DateTimeUpDown()
        {
            Focusable = false;

            FrameworkElementFactory box = new FrameworkElementFactory(typeof(TextBox), "PART_Text");
            box.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory up = new FrameworkElementFactory(typeof(RepeatButton), "PART_Up");
            up.SetValue(ContentControl.ContentProperty, "\u25B2");
            up.SetValue(Control.FontSizeProperty, 7.0);
            up.SetValue(FrameworkElement.WidthProperty, 18.0);
            up.SetValue(UIElement.FocusableProperty, false);

            FrameworkElementFactory down = new FrameworkElementFactory(typeof(RepeatButton), "PART_Down");
            down.SetValue(ContentControl.ContentProperty, "\u25BC");
            down.SetValue(Control.FontSizeProperty, 7.0);
            down.SetValue(FrameworkElement.WidthProperty, 18.0);
            down.SetValue(UIElement.FocusableProperty, false);

            FrameworkElementFactory buttons = new FrameworkElementFactory(typeof(UniformGrid));
            buttons.SetValue(UniformGrid.RowsProperty, 2);
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(up);
            buttons.AppendChild(down);

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(DockPanel));
            root.AppendChild(buttons);
            root.AppendChild(box);
            Template = new ControlTemplate(typeof(DateTimeUpDown)) { VisualTree = root };
        }

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public DateTimeFormat Format
        {
            get { return (DateTimeFormat)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        public CultureInfo CultureInfo
        {
            get { return (CultureInfo)GetValue(CultureInfoProperty); }
            set { SetValue(CultureInfoProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            text = GetTemplateChild("PART_Text") as TextBox;
            RepeatButton up = GetTemplateChild("PART_Up") as RepeatButton;
            RepeatButton down = GetTemplateChild("PART_Down") as RepeatButton;
            if (up != null) up.Click += (s, e) => Step(1);
            if (down != null) down.Click += (s, e) => Step(-1);
            if (text != null)
            {
                text.LostKeyboardFocus += (s, e) => TakeText();
                text.PreviewKeyDown += Text_PreviewKeyDown;
                ShowValue();
            }
        }

        private string EffectiveFormat
        {
            get
            {
                string format = Format == DateTimeFormat.Custom ? FormatString : null;
                return string.IsNullOrEmpty(format) ? CultureInfo.DateTimeFormat.FullDateTimePattern : format;
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DateTimeUpDown control = (DateTimeUpDown)d;
            control.ShowValue();
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DateTimeUpDown)d).ShowValue();
        }

        private string ValueText()
        {
            DateTime? value = Value;
            return value.HasValue ? value.Value.ToString(EffectiveFormat, CultureInfo) : "";
        }

        private void ShowValue()
        {
            if (text != null) text.Text = ValueText();
        }

        private void Text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) TakeText();
            else if (e.Key == Key.Up) Step(1);
            else if (e.Key == Key.Down) Step(-1);
            else return;
            e.Handled = true;
        }

        /// <summary>Takes edited text as the value; text that is no date shows the value again.</summary>
        private void TakeText()
        {
            if (text == null || text.Text == ValueText()) return;
            DateTime parsed;
            if (DateTime.TryParseExact(text.Text, EffectiveFormat, CultureInfo, DateTimeStyles.None, out parsed)
                || DateTime.TryParse(text.Text, CultureInfo, DateTimeStyles.None, out parsed))
            {
                if (Value != parsed) Value = parsed;
            }
            ShowValue();
        }

        private void Step(int sign)
        {
            TakeText();
            DateTime value = Value ?? DateTime.Now;
            int caret = text != null ? text.CaretIndex : 0;
            switch (PartAt(value, caret))
            {
                case 'y': value = value.AddYears(sign); break;
                case 'M': value = value.AddMonths(sign); break;
                case 'd': value = value.AddDays(sign); break;
                case 'h':
                case 'H': value = value.AddHours(sign); break;
                case 't': value = value.AddHours(12 * sign); break;
                case 's': value = value.AddSeconds(sign); break;
                default: value = value.AddMinutes(sign); break;
            }
            Value = value;
            if (text != null) text.CaretIndex = Math.Min(caret, text.Text.Length);
        }

        /// <summary>The format letter (y, M, d, h, H, m, s, t, ...) of the part of the shown text at
        /// the caret; on a separator, the part before it.</summary>
        private char PartAt(DateTime value, int caret)
        {
            string format = EffectiveFormat;
            char part = 'm';
            int start = 0;
            while (start < format.Length)
            {
                int end = start;
                while (end < format.Length && format[end] == format[start]) end++;
                if (char.IsLetter(format[start])) part = format[start];
                string prefix = format.Substring(0, end);
                int shown;
                try
                {
                    shown = value.ToString(prefix.Length == 1 ? "%" + prefix : prefix, CultureInfo).Length;
                }
                catch (FormatException)
                {
                    shown = end;
                }
                if (caret <= shown) return part;
                start = end;
            }
            return part;
        }
    }
}
