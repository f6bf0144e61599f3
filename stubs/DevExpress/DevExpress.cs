// Stand-in for DevExpress (not served here): only the types and members the 001 program names, doing the plain
// thing WPF and .NET can do. Not the library.

// The XML namespaces the 001 XAML names map onto the WPF part of this stand-in.
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/bars", "DevExpress.Xpf.Bars")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/docking", "DevExpress.Xpf.Docking")]

namespace DevExpress.Mvvm
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command over two delegates: Execute runs the action, CanExecute asks the function.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            if (executeMethod == null)
                throw new ArgumentNullException("executeMethod");
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        /// <summary>
        /// Bound controls subscribe; nothing here raises it.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return canExecuteMethod();
        }

        public void Execute(object parameter)
        {
            executeMethod();
        }
    }

    public enum MessageButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum MessageIcon
    {
        None = 0,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64
    }

    public enum MessageResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    /// <summary>
    /// Shows a message to the user and returns the button chosen.
    /// </summary>
    public interface IMessageBoxService
    {
        MessageResult ShowMessage(string messageBoxText, string caption, MessageButton button, MessageIcon icon);
    }
}

// The WPF part: themes, docking and bars as plain WPF.

namespace DevExpress.Xpf.Core
{
    using System.Windows;

    public delegate void ThemeChangedRoutedEventHandler(DependencyObject sender, ThemeChangedRoutedEventArgs e);

    /// <summary>
    /// Carries the name of the application theme that has been set.
    /// </summary>
    public class ThemeChangedRoutedEventArgs : RoutedEventArgs
    {
        public ThemeChangedRoutedEventArgs(string themeName)
        {
            ThemeName = themeName;
        }

        public string ThemeName { get; }
    }

    /// <summary>
    /// Records a theme name on an element (inherited by its children). The stand-in has no theme
    /// resources, so the name changes nothing the element shows.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeNameProperty = DependencyProperty.RegisterAttached(
            "ThemeName", typeof(string), typeof(ThemeManager),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// Raised when <see cref="ApplicationThemeHelper.ApplicationThemeName"/> changes; the sender is null.
        /// </summary>
        public static event ThemeChangedRoutedEventHandler ApplicationThemeChanged;

        public static void SetThemeName(DependencyObject element, string themeName)
        {
            element.SetValue(ThemeNameProperty, themeName);
        }

        internal static void RaiseApplicationThemeChanged(string themeName)
        {
            ApplicationThemeChanged?.Invoke(null, new ThemeChangedRoutedEventArgs(themeName));
        }
    }

    /// <summary>
    /// The name of the theme the whole application uses.
    /// </summary>
    public static class ApplicationThemeHelper
    {
        private static string applicationThemeName;

        public static string ApplicationThemeName
        {
            get { return applicationThemeName; }
            set
            {
                if (applicationThemeName != value)
                {
                    applicationThemeName = value;
                    ThemeManager.RaiseApplicationThemeChanged(value);
                }
            }
        }
    }
}

namespace DevExpress.Xpf.Docking
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Xml.Linq;

    /// <summary>
    /// Shows its layout root and saves the layout of its groups and panels as XML. The stand-in
    /// docks nothing: panels stay where the layout puts them; the layout file holds, by item name,
    /// each group's orientation and each item's size and settings.
    /// </summary>
    public class DockLayoutManager : Decorator
    {
        public LayoutGroup LayoutRoot
        {
            get { return (LayoutGroup)Child; }
            set { Child = value; }
        }

        /// <summary>
        /// Writes the named groups and panels under the layout root, nested as they are.
        /// </summary>
        public void SaveLayoutToXml(string path)
        {
            var root = new XElement("DockLayout");
            if (LayoutRoot != null)
            {
                root.Add(SaveItem(LayoutRoot));
            }
            new XDocument(root).Save(path);
        }

        /// <summary>
        /// Applies the saved values to the items with the same name; items the file doesn't name keep
        /// their values, and names without an item are skipped.
        /// </summary>
        public void RestoreLayoutFromXml(string path)
        {
            XDocument document = XDocument.Load(path);
            Dictionary<string, FrameworkElement> items = new Dictionary<string, FrameworkElement>();
            if (LayoutRoot != null)
            {
                CollectItems(LayoutRoot, items);
            }
            foreach (XElement element in document.Root.Descendants())
            {
                FrameworkElement item;
                string name = (string)element.Attribute("Name");
                if (name == null || !items.TryGetValue(name, out item))
                {
                    continue;
                }
                foreach (DependencyProperty property in SavedProperties(item))
                {
                    XAttribute attribute = element.Attribute(property.Name);
                    if (attribute != null)
                    {
                        TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
                        item.SetValue(property, converter.ConvertFromInvariantString(attribute.Value));
                    }
                }
            }
        }

        private static XElement SaveItem(FrameworkElement item)
        {
            var element = new XElement(item.GetType().Name, new XAttribute("Name", item.Name ?? ""));
            foreach (DependencyProperty property in SavedProperties(item))
            {
                object value = item.GetValue(property);
                if (value != null)
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
                    element.Add(new XAttribute(property.Name, converter.ConvertToInvariantString(value)));
                }
            }
            if (item is LayoutGroup group)
            {
                foreach (FrameworkElement child in group.Children.OfType<FrameworkElement>().Where(c => c is LayoutGroup || c is LayoutPanel))
                {
                    element.Add(SaveItem(child));
                }
            }
            return element;
        }

        private static void CollectItems(FrameworkElement item, Dictionary<string, FrameworkElement> items)
        {
            if (!string.IsNullOrEmpty(item.Name))
            {
                items[item.Name] = item;
            }
            if (item is LayoutGroup group)
            {
                foreach (FrameworkElement child in group.Children.OfType<FrameworkElement>())
                {
                    CollectItems(child, items);
                }
            }
        }

        private static IEnumerable<DependencyProperty> SavedProperties(FrameworkElement item)
        {
            yield return LayoutGroup.ItemWidthProperty;
            yield return LayoutGroup.ItemHeightProperty;
            if (item is LayoutGroup)
            {
                yield return LayoutGroup.OrientationProperty;
            }
            else if (item is LayoutPanel)
            {
                yield return LayoutPanel.CaptionProperty;
                yield return LayoutPanel.ShowCaptionProperty;
                yield return LayoutPanel.AllowDragProperty;
                yield return LayoutPanel.AllowFloatProperty;
                yield return LayoutPanel.AllowMaximizeProperty;
                yield return LayoutPanel.AllowMinimizeProperty;
                yield return LayoutPanel.AllowRenameProperty;
                yield return LayoutPanel.AllowHideProperty;
            }
        }
    }

    /// <summary>
    /// Lays its items out side by side (Horizontal) or one above the other (Vertical); each item
    /// takes the share its ItemWidth or ItemHeight gives (1* by default).
    /// </summary>
    public class LayoutGroup : Grid
    {
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            "Orientation", typeof(Orientation), typeof(LayoutGroup),
            new FrameworkPropertyMetadata(Orientation.Horizontal, (d, e) => ((LayoutGroup)d).UpdateDefinitions()));

        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.RegisterAttached(
            "ItemWidth", typeof(GridLength), typeof(LayoutGroup),
            new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), OnItemSizeChanged));

        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.RegisterAttached(
            "ItemHeight", typeof(GridLength), typeof(LayoutGroup),
            new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), OnItemSizeChanged));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            UpdateDefinitions();
        }

        private static void OnItemSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((d as FrameworkElement)?.Parent as LayoutGroup)?.UpdateDefinitions();
        }

        /// <summary>
        /// One row (Vertical) or column (Horizontal) per item, in the order of the items.
        /// </summary>
        private void UpdateDefinitions()
        {
            RowDefinitions.Clear();
            ColumnDefinitions.Clear();
            for (int i = 0; i < Children.Count; i++)
            {
                UIElement child = Children[i];
                if (Orientation == Orientation.Vertical)
                {
                    RowDefinitions.Add(new RowDefinition { Height = (GridLength)child.GetValue(ItemHeightProperty) });
                    SetRow(child, i);
                    SetColumn(child, 0);
                }
                else
                {
                    ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)child.GetValue(ItemWidthProperty) });
                    SetColumn(child, i);
                    SetRow(child, 0);
                }
            }
        }
    }

    /// <summary>
    /// A panel of a dock layout: its content under an optional caption. The Allow* settings are
    /// kept and saved with the layout; the stand-in offers none of those docking actions.
    /// </summary>
    public class LayoutPanel : ContentControl
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(LayoutPanel));
        public static readonly DependencyProperty ShowCaptionProperty = DependencyProperty.Register(
            "ShowCaption", typeof(bool), typeof(LayoutPanel), new PropertyMetadata(true));
        public static readonly DependencyProperty AllowDragProperty = RegisterAllow("AllowDrag");
        public static readonly DependencyProperty AllowFloatProperty = RegisterAllow("AllowFloat");
        public static readonly DependencyProperty AllowMaximizeProperty = RegisterAllow("AllowMaximize");
        public static readonly DependencyProperty AllowMinimizeProperty = RegisterAllow("AllowMinimize");
        public static readonly DependencyProperty AllowRenameProperty = RegisterAllow("AllowRename");
        public static readonly DependencyProperty AllowHideProperty = RegisterAllow("AllowHide");

        private static readonly ControlTemplate PanelTemplate = CreateTemplate();

        public LayoutPanel()
        {
            Template = PanelTemplate;
        }

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public bool ShowCaption
        {
            get { return (bool)GetValue(ShowCaptionProperty); }
            set { SetValue(ShowCaptionProperty, value); }
        }

        public bool AllowDrag
        {
            get { return (bool)GetValue(AllowDragProperty); }
            set { SetValue(AllowDragProperty, value); }
        }

        public bool AllowFloat
        {
            get { return (bool)GetValue(AllowFloatProperty); }
            set { SetValue(AllowFloatProperty, value); }
        }

        public bool AllowMaximize
        {
            get { return (bool)GetValue(AllowMaximizeProperty); }
            set { SetValue(AllowMaximizeProperty, value); }
        }

        public bool AllowMinimize
        {
            get { return (bool)GetValue(AllowMinimizeProperty); }
            set { SetValue(AllowMinimizeProperty, value); }
        }

        public bool AllowRename
        {
            get { return (bool)GetValue(AllowRenameProperty); }
            set { SetValue(AllowRenameProperty, value); }
        }

        public bool AllowHide
        {
            get { return (bool)GetValue(AllowHideProperty); }
            set { SetValue(AllowHideProperty, value); }
        }

        private static DependencyProperty RegisterAllow(string name)
        {
            return DependencyProperty.Register(name, typeof(bool), typeof(LayoutPanel), new PropertyMetadata(true));
        }

        /// <summary>
        /// The caption on top (shown while ShowCaption is set), the content below it inside the padding.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var dock = new FrameworkElementFactory(typeof(DockPanel));

            var caption = new FrameworkElementFactory(typeof(TextBlock));
            caption.SetValue(DockPanel.DockProperty, Dock.Top);
            caption.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            caption.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(CaptionProperty));
            caption.SetBinding(UIElement.VisibilityProperty, new Binding("ShowCaption")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            dock.AppendChild(caption);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            dock.AppendChild(content);

            var template = new ControlTemplate(typeof(LayoutPanel)) { VisualTree = dock };
            template.Seal();
            return template;
        }
    }
}

namespace DevExpress.Xpf.Bars
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Markup;

    /// <summary>
    /// A tool bar holding bar items.
    /// </summary>
    public class ToolBarControl : ToolBar
    {
    }

    /// <summary>
    /// A button of a tool bar or sub menu.
    /// </summary>
    public class BarButtonItem : Button
    {
    }

    /// <summary>
    /// A button of a tool bar that stays checked or unchecked.
    /// </summary>
    public class BarCheckItem : ToggleButton
    {
    }

    /// <summary>
    /// A tool bar button that drops down its items; clicking one closes the drop-down.
    /// </summary>
    [ContentProperty("Items")]
    public class BarSubItem : ToggleButton
    {
        private readonly StackPanel itemsPanel = new StackPanel();
        private readonly Popup popup;

        public BarSubItem()
        {
            this.popup = new Popup
            {
                Child = new Border
                {
                    Child = this.itemsPanel,
                    Background = SystemColors.MenuBrush,
                    BorderBrush = SystemColors.ActiveBorderBrush,
                    BorderThickness = new Thickness(1)
                },
                Placement = PlacementMode.Bottom,
                PlacementTarget = this,
                StaysOpen = false
            };
            this.popup.SetBinding(Popup.IsOpenProperty, new Binding("IsChecked") { Source = this, Mode = BindingMode.TwoWay });
            this.itemsPanel.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => IsChecked = false));
        }

        public UIElementCollection Items
        {
            get { return this.itemsPanel.Children; }
        }
    }
}
