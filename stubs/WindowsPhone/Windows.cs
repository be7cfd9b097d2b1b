// Stand-in for the phone's Silverlight runtime (System.Windows): only the types and members that the app
// and its XAML use, doing what the app relies on. The phone itself is WindowsPhone.Phone (Phone.cs).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Resources;
using System.Xml.Linq;
using WindowsPhone;

namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
            : this()
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public object OldValue { get; internal set; }
        public object NewValue { get; internal set; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            Callback = propertyChangedCallback;
        }

        internal object DefaultValue { get; }
        internal PropertyChangedCallback Callback { get; }
    }

    public class DependencyProperty
    {
        private DependencyProperty() { }

        internal string Name { get; private set; }
        internal Type PropertyType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        /// <summary>
        /// ownerType is ignored and names are not checked. Silverlight ties the property to its
        /// owner and throws on a name registered twice for one owner.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty { Name = name, PropertyType = propertyType, Metadata = typeMetadata };
        }

        internal object DefaultValue
        {
            get
            {
                if (Metadata != null && Metadata.DefaultValue != null) return Metadata.DefaultValue;
                return PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null;
            }
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        /// <summary>
        /// The value is stored with no check against the property's type, where Silverlight rejects
        /// a value of the wrong type.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            values[dp] = value;
            if (!Equals(old, value) && dp.Metadata != null && dp.Metadata.Callback != null)
            {
                dp.Metadata.Callback(this, new DependencyPropertyChangedEventArgs { OldValue = old, NewValue = value });
            }
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(FrameworkElement), new PropertyMetadata(""));

        private object dataContext;
        private bool hasDataContext;
        internal readonly List<Binding> Bindings = new List<Binding>();
        internal Dictionary<string, object> NameScope;

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public object DataContext
        {
            get { return hasDataContext ? dataContext : (Parent != null ? Parent.DataContext : null); }
            set { dataContext = value; hasDataContext = true; }
        }

        public FrameworkElement Parent { get; internal set; }
        public object Tag { get; set; }
        public Thickness Margin { get; set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public event RoutedEventHandler Loaded;

        internal void RaiseLoaded()
        {
            foreach (FrameworkElement child in VisualChildren) child.RaiseLoaded();
            if (Loaded != null) Loaded(this, new RoutedEventArgs());
        }

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent)
            {
                if (e.NameScope != null)
                {
                    object found;
                    return e.NameScope.TryGetValue(name, out found) ? found : null;
                }
            }
            return null;
        }

        /// <summary>The element's children in the visual tree.</summary>
        internal virtual IEnumerable<FrameworkElement> VisualChildren
        {
            get { yield break; }
        }

        internal static IEnumerable<FrameworkElement> Only(object child)
        {
            return child is FrameworkElement ? new[] { (FrameworkElement)child } : new FrameworkElement[0];
        }

        internal void Adopt(object child)
        {
            FrameworkElement element = child as FrameworkElement;
            if (element != null) element.Parent = this;
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key)
        {
            return ContainsKey(key);
        }
    }

    /// <summary>An item template: its XAML, made into elements once per item.</summary>
    public class DataTemplate
    {
        internal XElement Xml;
        internal object Root;
        internal List<ResourceDictionary> Scopes;

        public DependencyObject LoadContent()
        {
            return (DependencyObject)XamlLoader.LoadTemplate(this);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool isTerminating)
        {
            ExceptionObject = ex;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);
        void StopService();
    }

    public class ApplicationServiceContext
    {
        internal ApplicationServiceContext() { }
    }

    public class SilverlightHost
    {
        public Interop.Settings Settings { get; } = new Interop.Settings();
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Hands an exception that escaped the app's code to UnhandledException; true where it was handled.</summary>
        internal bool RaiseUnhandled(Exception ex)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            if (UnhandledException != null) UnhandledException(this, args);
            return args.Handled;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        /// <summary>
        /// Nothing is displayed here. Phone.ShowMessage records the box and picks the answer at
        /// once.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Phone.ShowMessage(caption, messageBoxText, button);
        }
    }
}

namespace System.Windows.Interop
{
    public class Settings
    {
        /// <summary>
        /// Only stored: no frame-rate counter is drawn, whatever the value.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        /// <summary>
        /// contentType is dropped, so this stub has no ContentType, which Silverlight's
        /// StreamResourceInfo exposes.
        /// </summary>
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }
}

namespace System.Windows.Input
{
    public enum Key
    {
        None = 0, Back = 1, Tab = 2, Enter = 3, Shift = 4, Ctrl = 5, Alt = 6, CapsLock = 7, Escape = 8, Space = 9,
        D0 = 20, D1 = 21, D2 = 22, D3 = 23, D4 = 24, D5 = 25, D6 = 26, D7 = 27, D8 = 28, D9 = 29,
        /// <summary>
        /// Only A and Z are named among the letters, and NumPad0 and NumPad9 among the keypad keys.
        /// The values in between have no names here, though Silverlight names each of those keys.
        /// </summary>
        A = 30, Z = 55,
        NumPad0 = 68, NumPad9 = 77,
        Unknown = 255
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; }
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Ink
{
    /// <summary>Placeholder: the app names this namespace only in usings.</summary>
    internal static class InkPlaceholder
    {
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Placeholder: the app names this namespace only in usings.</summary>
    internal static class AnimationPlaceholder
    {
    }
}
