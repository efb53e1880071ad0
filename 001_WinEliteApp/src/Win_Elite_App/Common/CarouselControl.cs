using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Win_Elite_App.Common
{
    public delegate void CarouselSelectionChangedHandler(FrameworkElement selectedElement);

    /// <summary>
    /// Shows the items of ItemsSource side by side on a Canvas (its child), each as a
    /// ContentControl styled by ItemStyle whose DataContext is the item. SelectedItem (else the
    /// first item) stands in the middle. A click on an item raises SelectionChanged with its
    /// control.
    /// </summary>
    public class CarouselControl : Grid
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(CarouselControl), new PropertyMetadata(null, OnItemsChanged));

        public static readonly DependencyProperty ItemStyleProperty = DependencyProperty.Register(
            "ItemStyle", typeof(Style), typeof(CarouselControl), new PropertyMetadata(null, OnItemsChanged));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(object), typeof(CarouselControl), new PropertyMetadata(null, (d, e) => ((CarouselControl)d).PlaceItems()));

        private const double ItemSize = 200;
        private const double ItemGap = 40;
        private readonly Canvas canvas = new Canvas();

        public event CarouselSelectionChangedHandler SelectionChanged;

        public CarouselControl()
        {
            ClipToBounds = true;
            Children.Add(canvas);
            SizeChanged += (s, e) => PlaceItems();
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public Style ItemStyle
        {
            get { return (Style)GetValue(ItemStyleProperty); }
            set { SetValue(ItemStyleProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CarouselControl carousel = (CarouselControl)d;
            carousel.canvas.Children.Clear();
            if (carousel.ItemsSource == null)
                return;
            foreach (object item in carousel.ItemsSource)
            {
                ContentControl control = new ContentControl { DataContext = item, Content = item, Width = ItemSize, Height = ItemSize };
                if (carousel.ItemStyle != null)
                    control.Style = carousel.ItemStyle;
                control.MouseLeftButtonDown += (s, args) => carousel.SelectionChanged?.Invoke(control);
                carousel.canvas.Children.Add(control);
            }
            carousel.PlaceItems();
        }

        private void PlaceItems()
        {
            List<FrameworkElement> controls = canvas.Children.OfType<FrameworkElement>().ToList();
            int selected = controls.FindIndex(c => c.DataContext == SelectedItem);
            if (selected < 0)
                selected = 0;
            for (int i = 0; i < controls.Count; i++)
            {
                Canvas.SetLeft(controls[i], (ActualWidth - ItemSize) / 2 + (i - selected) * (ItemSize + ItemGap));
                Canvas.SetTop(controls[i], (ActualHeight - ItemSize) / 2);
            }
        }
    }
}
