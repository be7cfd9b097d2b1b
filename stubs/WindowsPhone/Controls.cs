// Stand-in for the phone's Silverlight controls, documents, media, shapes, threading and navigation:
// only the types and members that the app and its XAML use.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using WindowsPhone;

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            owner.Adopt(item);
            base.InsertItem(index, item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }

        internal override IEnumerable<FrameworkElement> VisualChildren
        {
            get { return Children.OfType<FrameworkElement>(); }
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class Border : FrameworkElement
    {
        private UIElement child;

        public Brush Background { get; set; }

        public UIElement Child
        {
            get { return child; }
            set { child = value; Adopt(value); }
        }

        internal override IEnumerable<FrameworkElement> VisualChildren
        {
            get { return Only(child); }
        }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public Brush Background { get; set; }

        /// <summary>
        /// In this stub this always records the control as focused and returns true, even when
        /// IsEnabled is false; Silverlight's Control.Focus returns false when the control cannot
        /// take focus.
        /// </summary>
        public bool Focus()
        {
            Phone.Focused = this;
            return true;
        }
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set { content = value; Adopt(value); }
        }

        internal override IEnumerable<FrameworkElement> VisualChildren
        {
            get { return Only(content); }
        }
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get { return content; }
            set { content = value; Adopt(value); }
        }

        internal override IEnumerable<FrameworkElement> VisualChildren
        {
            get { return Only(content); }
        }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void NavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }
    }

    public class TextBlock : FrameworkElement
    {
        public InlineCollection Inlines { get; } = new InlineCollection();

        public string Text
        {
            get { return string.Concat(Inlines.Select(i => i is Run ? ((Run)i).Text : "\n")); }
            set
            {
                Inlines.Clear();
                if (!string.IsNullOrEmpty(value)) Inlines.Add(new Run { Text = value });
            }
        }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";

        public event KeyEventHandler KeyDown;

        /// <summary>The user presses a key: KeyDown first, and the character is typed unless a handler handled it.</summary>
        internal void Type(char c)
        {
            Key key = c >= '0' && c <= '9' ? Key.D0 + (c - '0')
                : char.IsLetter(c) && c < 128 ? Key.A + (char.ToUpperInvariant(c) - 'A')
                : c == ' ' ? Key.Space : Key.Unknown;
            KeyEventArgs args = new KeyEventArgs(key);
            if (KeyDown != null) KeyDown(this, args);
            if (!args.Handled) Text += c;
        }
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>
        /// In this stub Click is raised whatever IsEnabled holds; a disabled Silverlight button
        /// raises no Click.
        /// </summary>
        internal virtual void Tap()
        {
            if (Click != null) Click(this, new RoutedEventArgs());
        }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    public class RadioButton : ButtonBase
    {
        private bool? isChecked = false;

        public string GroupName { get; set; }
        public event RoutedEventHandler Checked;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                bool becomesChecked = value == true && isChecked != true;
                isChecked = value;
                if (!becomesChecked) return;
                FrameworkElement root = this;
                while (root.Parent != null) root = root.Parent;
                foreach (RadioButton other in Phone.Descendants(root).OfType<RadioButton>())
                {
                    // In this stub the other buttons are cleared across the whole tree, even when
                    // GroupName is null, and they raise no Unchecked event; in Silverlight an
                    // ungrouped RadioButton groups only with siblings under the same parent, and a
                    // cleared button raises Unchecked.
                    if (other != this && other.GroupName == GroupName) other.isChecked = false;
                }
                if (Checked != null) Checked(this, new RoutedEventArgs());
            }
        }

        internal override void Tap()
        {
            base.Tap();
            IsChecked = true;
        }
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// In this stub the arguments carry no AddedItems or RemovedItems, which the Silverlight
        /// class provides.
        /// </summary>
        internal SelectionChangedEventArgs() { }
    }

    public class ListBox : Control
    {
        private int selectedIndex = -1;
        private List<object> shown = new List<object>();
        private readonly List<FrameworkElement> items = new List<FrameworkElement>();

        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value == selectedIndex) return;
                selectedIndex = value;
                if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs());
            }
        }

        internal IList<FrameworkElement> Items
        {
            get { return items; }
        }

        /// <summary>Makes the items anew from ItemTemplate where the collection or its content changed.</summary>
        internal void SyncItems()
        {
            List<object> now = ItemsSource == null ? new List<object>() : ItemsSource.Cast<object>().ToList();
            if (now.SequenceEqual(shown)) return;
            shown = now;
            items.Clear();
            foreach (object item in now)
            {
                FrameworkElement element = ItemTemplate == null ? new TextBlock { Text = Convert.ToString(item) } : (FrameworkElement)ItemTemplate.LoadContent();
                element.DataContext = item;
                Adopt(element);
                items.Add(element);
            }
        }

        internal override IEnumerable<FrameworkElement> VisualChildren
        {
            get { return items; }
        }
    }
}

namespace System.Windows.Documents
{
    public abstract class Inline : DependencyObject
    {
    }

    public class Run : Inline
    {
        public string Text { get; set; } = "";
        public double FontSize { get; set; }
    }

    public class LineBreak : Inline
    {
    }

    public class InlineCollection : Collection<Inline>
    {
    }
}

namespace System.Windows.Shapes
{
    public class Line : FrameworkElement
    {
    }
}

namespace System.Windows.Media
{
    public class Brush : DependencyObject
    {
    }

    public class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
    }

    public class ImageSource : DependencyObject
    {
    }

    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            FrameworkElement element = reference as FrameworkElement;
            return element == null ? 0 : element.VisualChildren.Count();
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((FrameworkElement)reference).VisualChildren.ElementAt(childIndex);
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;
        private bool started;

        public void Start()
        {
            started = true;
            Phone.Timers.Add(this);
        }

        public void Stop()
        {
            started = false;
            Phone.Timers.Remove(this);
        }

        internal void RaiseTick()
        {
            if (started && Tick != null) Tick(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; }
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; }
        public Uri Uri { get; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        internal NavigatingCancelEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }
}
