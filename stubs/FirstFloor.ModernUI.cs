// A small stand-in for the FirstFloor.ModernUI library (a WPF control set), written from the
// program's calls: only the members the program uses. ModernTab shows its links as a list beside
// a ModernFrame, which loads the page of the selected source when it is shown; ModernDialog is a
// Window with a row of buttons under its content.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using FirstFloor.ModernUI.Presentation;

[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Controls")]
[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Presentation")]

namespace FirstFloor.ModernUI.Presentation
{
    /// <summary>A menu entry: its text, the page it opens and its colours (colour strings such as
    /// "Black" or "#ededed"; an empty TabSelectColor means no selection background).</summary>
    public class Link : INotifyPropertyChanged
    {
        private string displayName;
        private Uri source;
        private string displayNameColor;
        private string tabSelectColor;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName { get { return displayName; } set { displayName = value; Changed("DisplayName"); } }
        public Uri Source { get { return source; } set { source = value; Changed("Source"); } }
        public string DisplayNameColor { get { return displayNameColor; } set { displayNameColor = value; Changed("DisplayNameColor"); } }
        public string TabSelectColor { get { return tabSelectColor; } set { tabSelectColor = value; Changed("TabSelectColor"); } }

        private void Changed(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    public class LinkCollection : ObservableCollection<Link>
    {
    }
}

namespace FirstFloor.ModernUI.Windows.Controls
{
    public enum TabLayout
    {
        Tab,
        List
    }

    public class SourceEventArgs : EventArgs
    {
        public SourceEventArgs(Uri source)
        {
            Source = source;
        }

        public Uri Source { get; private set; }
    }

    /// <summary>Turns a colour string into a brush; an empty or unknown string leaves the property
    /// at its default.</summary>
    internal class ColorStringToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            if (string.IsNullOrEmpty(text)) return DependencyProperty.UnsetValue;
            try
            {
                return new BrushConverter().ConvertFromString(text);
            }
            catch (FormatException)
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Shows the page named by Source. The page is created only when the frame is loaded
    /// (never in a constructor) and is kept for later visits. Handles NavigationCommands.GoToPage
    /// with a Uri or string parameter.</summary>
    public class ModernFrame : ContentControl
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            "Source", typeof(Uri), typeof(ModernFrame), new PropertyMetadata(null, OnSourceChanged));

        private readonly Dictionary<Uri, object> pages = new Dictionary<Uri, object>();

        public ModernFrame()
        {
            // Only GoToPage is bound here. The library's frame also handles BrowseBack and Refresh
            // and keeps a history of visited sources; this stub keeps no history at all.
            CommandBindings.Add(new CommandBinding(NavigationCommands.GoToPage, OnGoToPage, OnCanGoToPage));
            Loaded += (s, e) => ShowSource();
        }

        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        internal static Uri ToUri(object parameter)
        {
            Uri uri = parameter as Uri;
            string text = parameter as string;
            if (uri == null && !string.IsNullOrEmpty(text)) uri = new Uri(text, UriKind.RelativeOrAbsolute);
            return uri;
        }

        internal static void OnCanGoToPage(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ToUri(e.Parameter) != null;
            e.Handled = true;
        }

        private void OnGoToPage(object sender, ExecutedRoutedEventArgs e)
        {
            Uri uri = ToUri(e.Parameter);
            if (uri == null) return;
            // SetCurrentValue keeps a binding on Source (the ModernTab's SelectedSource) in place.
            SetCurrentValue(SourceProperty, uri);
            e.Handled = true;
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ModernFrame frame = (ModernFrame)d;
            if (frame.IsLoaded) frame.ShowSource();
        }

        private void ShowSource()
        {
            Uri source = Source;
            if (source == null)
            {
                Content = null;
                return;
            }
            object page;
            if (!pages.TryGetValue(source, out page))
            {
                page = LoadPage(source);
                pages[source] = page;
            }
            if (Content != page) Content = page;
        }

        /// <summary>Loads the compiled XAML at the URI; when there is none (a page whose view is
        /// built in code), creates the class named by the file in the namespace ending with the
        /// URI's folders, e.g. /Pages/Disklock/DiskLockPg.xaml gives *.Pages.Disklock.DiskLockPg.
        /// An error thrown by the page itself is not hidden.</summary>
        private static object LoadPage(Uri source)
        {
            try
            {
                return Application.LoadComponent(source);
            }
            catch (Exception ex) when (!(ex is XamlParseException))
            {
                // Building the class from the URI's folders and file name is this stub's own step.
                // The library's default content loader uses Application.LoadComponent only, so a
                // URI without compiled XAML fails there.
                string path = source.OriginalString.Split('?', '#')[0].Trim('/');
                string[] parts = path.Split('/');
                string name = System.IO.Path.GetFileNameWithoutExtension(parts[parts.Length - 1]);
                string ns = "." + string.Join(".", parts.Take(parts.Length - 1));
                Type type = Application.ResourceAssembly.GetTypes().FirstOrDefault(
                    t => t.Name == name && ("." + t.Namespace).EndsWith(ns, StringComparison.Ordinal));
                if (type == null) throw;
                return Activator.CreateInstance(type);
            }
        }
    }

    /// <summary>The links as a list (text DisplayName, foreground DisplayNameColor, background
    /// TabSelectColor) beside a ModernFrame showing SelectedSource. Clicking a link selects its
    /// source. SelectedSourceChanged is raised with the source on every change, and once for the
    /// initial source when the control is first loaded. Only the list layout is drawn.</summary>
    [ContentProperty("Links")]
    public class ModernTab : Control
    {
        public static readonly DependencyProperty LinksProperty = DependencyProperty.Register(
            "Links", typeof(LinkCollection), typeof(ModernTab));

        /// <summary>
        /// Layout is stored but never read, so both values draw the list. The library draws the
        /// links as a row of tabs across the top for Tab, which is also its default.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
            "Layout", typeof(TabLayout), typeof(ModernTab), new PropertyMetadata(TabLayout.Tab));

        public static readonly DependencyProperty SelectedSourceProperty = DependencyProperty.Register(
            "SelectedSource", typeof(Uri), typeof(ModernTab), new PropertyMetadata(null, OnSelectedSourceChanged));

        private ListBox list;
        private bool loadedOnce;

        public event EventHandler<SourceEventArgs> SelectedSourceChanged;

        public ModernTab()
        {
            SetValue(LinksProperty, new LinkCollection());
            Focusable = false;
            Template = CreateTemplate();
            // Focus may sit in the list rather than in the page, so the tab also takes GoToPage.
            CommandBindings.Add(new CommandBinding(NavigationCommands.GoToPage,
                (s, e) => { SetCurrentValue(SelectedSourceProperty, ModernFrame.ToUri(e.Parameter)); e.Handled = true; },
                ModernFrame.OnCanGoToPage));
            Loaded += (s, e) =>
            {
                if (loadedOnce) return;
                loadedOnce = true;
                if (SelectedSource != null) RaiseSelectedSourceChanged(SelectedSource);
            };
        }

        public LinkCollection Links
        {
            get { return (LinkCollection)GetValue(LinksProperty); }
            set { SetValue(LinksProperty, value); }
        }

        public TabLayout Layout
        {
            get { return (TabLayout)GetValue(LayoutProperty); }
            set { SetValue(LayoutProperty, value); }
        }

        public Uri SelectedSource
        {
            get { return (Uri)GetValue(SelectedSourceProperty); }
            set { SetValue(SelectedSourceProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (list != null) list.SelectionChanged -= List_SelectionChanged;
            list = GetTemplateChild("PART_Links") as ListBox;
            if (list != null)
            {
                list.SelectionChanged += List_SelectionChanged;
                SelectLinkOfSource();
            }
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Link link = list.SelectedItem as Link;
            if (link != null && link.Source != null) SetCurrentValue(SelectedSourceProperty, link.Source);
        }

        private static void OnSelectedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ModernTab tab = (ModernTab)d;
            tab.SelectLinkOfSource();
            tab.RaiseSelectedSourceChanged((Uri)e.NewValue);
        }

        private void RaiseSelectedSourceChanged(Uri source)
        {
            EventHandler<SourceEventArgs> handler = SelectedSourceChanged;
            if (handler != null) handler(this, new SourceEventArgs(source));
        }

        private void SelectLinkOfSource()
        {
            if (list == null || Links == null) return;
            list.SelectedItem = Links.FirstOrDefault(l => l.Source != null && l.Source == SelectedSource);
        }

        private static ControlTemplate CreateTemplate()
        {
            IValueConverter toBrush = new ColorStringToBrushConverter();

            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));
            text.SetBinding(TextBlock.ForegroundProperty, new Binding("DisplayNameColor") { Converter = toBrush });
            FrameworkElementFactory linkBorder = new FrameworkElementFactory(typeof(Border));
            linkBorder.SetValue(Border.PaddingProperty, new Thickness(12, 6, 12, 6));
            linkBorder.SetBinding(Border.BackgroundProperty, new Binding("TabSelectColor") { Converter = toBrush });
            linkBorder.AppendChild(text);

            // The list item draws no selection highlight of its own: the links' colours show it.
            FrameworkElementFactory itemBorder = new FrameworkElementFactory(typeof(Border));
            itemBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            itemBorder.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Style itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = itemBorder }));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

            FrameworkElementFactory links = new FrameworkElementFactory(typeof(ListBox), "PART_Links");
            links.SetValue(DockPanel.DockProperty, Dock.Left);
            links.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            links.SetValue(ItemsControl.ItemsSourceProperty, new TemplateBindingExtension(LinksProperty));
            links.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate(typeof(Link)) { VisualTree = linkBorder });
            links.SetValue(ItemsControl.ItemContainerStyleProperty, itemStyle);

            FrameworkElementFactory frame = new FrameworkElementFactory(typeof(ModernFrame), "PART_Frame");
            frame.SetBinding(ModernFrame.SourceProperty, new Binding("SelectedSource")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(DockPanel));
            root.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            root.AppendChild(links);
            root.AppendChild(frame);
            return new ControlTemplate(typeof(ModernTab)) { VisualTree = root };
        }
    }

    /// <summary>A Window whose content sits above a right-aligned row of Buttons, by default a
    /// Close button. OkButton and CancelButton close the dialog with DialogResult true and
    /// false.</summary>
    public class ModernDialog : Window
    {
        public static readonly DependencyProperty ButtonsProperty = DependencyProperty.Register(
            "Buttons", typeof(IEnumerable<Button>), typeof(ModernDialog));

        public ModernDialog()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Neither button is marked IsDefault or IsCancel, so Enter and Escape do not press
            // them. The library's OK button is the default button and its Cancel button is the
            // cancel button.
            OkButton = CreateButton("OK", true);
            CancelButton = CreateButton("Cancel", false);
            // Unless the caller sets its own Buttons, the dialog shows a Close button.
            Buttons = new[] { CreateButton("Close", false) };
            Template = CreateTemplate();
        }

        public IEnumerable<Button> Buttons
        {
            get { return (IEnumerable<Button>)GetValue(ButtonsProperty); }
            set { SetValue(ButtonsProperty, value); }
        }

        public Button OkButton { get; private set; }

        public Button CancelButton { get; private set; }

        private Button CreateButton(string text, bool result)
        {
            Button button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
            button.Click += (s, e) =>
            {
                try
                {
                    DialogResult = result;
                }
                catch (InvalidOperationException)
                {
                    // Shown with Show() rather than ShowDialog(): there is no dialog result.
                    Close();
                }
            };
            return button;
        }

        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            FrameworkElementFactory buttons = new FrameworkElementFactory(typeof(ItemsControl));
            buttons.SetValue(DockPanel.DockProperty, Dock.Bottom);
            buttons.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            buttons.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 12, 0, 0));
            buttons.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(panel));
            buttons.SetValue(ItemsControl.ItemsSourceProperty, new TemplateBindingExtension(ButtonsProperty));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            content.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentTemplateProperty));

            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.SetValue(FrameworkElement.MarginProperty, new Thickness(16));
            dock.AppendChild(buttons);
            dock.AppendChild(content);

            FrameworkElementFactory adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
            adorner.AppendChild(dock);

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(adorner);
            return new ControlTemplate(typeof(ModernDialog)) { VisualTree = border };
        }
    }

    /// <summary>A busy indicator: a moving bar, shown only while IsActive.</summary>
    public class ModernProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ModernProgressRing), new PropertyMetadata(false));

        public ModernProgressRing()
        {
            FrameworkElementFactory bar = new FrameworkElementFactory(typeof(ProgressBar));
            bar.SetValue(ProgressBar.IsIndeterminateProperty, true);
            bar.SetValue(FrameworkElement.HeightProperty, 8.0);
            bar.SetValue(FrameworkElement.MinWidthProperty, 40.0);
            bar.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bar.SetBinding(VisibilityProperty, new Binding("IsActive")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            Focusable = false;
            Template = new ControlTemplate(typeof(ModernProgressRing)) { VisualTree = bar };
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
    }

    /// <summary>A Button showing IconData as a shape filled with its Foreground.</summary>
    public class ModernButton : Button
    {
        public static readonly DependencyProperty IconDataProperty = DependencyProperty.Register(
            "IconData", typeof(Geometry), typeof(ModernButton));

        public ModernButton()
        {
            Path icon = new Path { Stretch = Stretch.Uniform, Width = 16, Height = 16 };
            icon.SetBinding(Path.DataProperty, new Binding("IconData") { Source = this });
            icon.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = this });
            // Any Content set later replaces the icon in this stub. The library's ModernButton
            // draws the icon inside an ellipse beside its Content.
            Content = icon;
        }

        public Geometry IconData
        {
            get { return (Geometry)GetValue(IconDataProperty); }
            set { SetValue(IconDataProperty, value); }
        }
    }
}

namespace FirstFloor.ModernUI.Windows.Navigation
{
    using FirstFloor.ModernUI.Windows.Controls;

    public static class NavigationHelper
    {
        /// <summary>With the name "_top", the outermost ModernFrame that contains context; null
        /// when there is none (also for any other name).</summary>
        public static ModernFrame FindFrame(string name, FrameworkElement context)
        {
            // The library also resolves "_self", "_parent" and a frame's own name by walking up
            // from context. Here all of those give null.
            if (name != "_top") return null;
            ModernFrame top = null;
            DependencyObject node = context;
            while (node != null)
            {
                ModernFrame frame = node as ModernFrame;
                if (frame != null) top = frame;
                DependencyObject parent = node is Visual ? VisualTreeHelper.GetParent(node) : null;
                node = parent ?? LogicalTreeHelper.GetParent(node);
            }
            // Searching below context when no ancestor is a frame is this stub's own step. The
            // library looks upward only.
            return top ?? FindDescendantFrame(context);
        }

        // A menu that holds the frame it drives (a ModernTab) has it below, not above.
        private static ModernFrame FindDescendantFrame(DependencyObject root)
        {
            Queue<DependencyObject> queue = new Queue<DependencyObject>();
            if (root != null) queue.Enqueue(root);
            while (queue.Count > 0)
            {
                DependencyObject node = queue.Dequeue();
                ModernFrame frame = node as ModernFrame;
                if (frame != null) return frame;
                int count = node is Visual ? VisualTreeHelper.GetChildrenCount(node) : 0;
                for (int i = 0; i < count; i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
            }
            return null;
        }
    }
}
