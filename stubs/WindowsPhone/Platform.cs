// Stand-in for the phone's own libraries: Microsoft.Phone (pages, frame, browser, lifetime service),
// XNA's media player and title container, and IsolatedStorageSettings.
// No sound is made: the media player keeps the song and its state, as the app reads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xna.Framework.Media;
using WindowsPhone;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        internal Uri Uri;

        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        internal void BackKeyPress(CancelEventArgs e) { OnBackKeyPress(e); }
    }

    public class WebBrowser : Control
    {
        internal string Html = "";

        /// <summary>
        /// This stub only keeps the string for the text screen. Nothing is parsed or rendered,
        /// unlike the phone's browser control.
        /// </summary>
        public void NavigateToString(string html)
        {
            Html = html;
        }
    }

    /// <summary>The app's frame: navigation is queued, as on the phone, and runs the pages' lifecycle.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();
        private readonly NavigationService service;

        public PhoneApplicationFrame()
        {
            service = new NavigationService(this);
            WindowsPhone.Phone.Frame = this;
        }

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        internal bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        internal PhoneApplicationPage Page
        {
            get { return Content as PhoneApplicationPage; }
        }

        public bool Navigate(Uri source)
        {
            WindowsPhone.Phone.Post(() => Go(source, null));
            return true;
        }

        public void GoBack()
        {
            WindowsPhone.Phone.Post(() => Go(null, backStack.Count > 0 ? backStack.Peek() : null));
        }

        private void Go(Uri uri, PhoneApplicationPage back)
        {
            if (uri == null && back == null) throw new InvalidOperationException("Cannot go back");
            Uri target = back != null ? back.Uri : uri;
            PhoneApplicationPage from = Page;
            if (from != null)
            {
                NavigatingCancelEventArgs navigating = new NavigatingCancelEventArgs(target);
                from.NavigatingFrom(navigating);
                if (navigating.Cancel) return;
            }
            PhoneApplicationPage page = back;
            if (page == null)
            {
                try
                {
                    page = XamlLoader.CreatePage(uri);
                }
                catch (Exception ex)
                {
                    NavigationFailedEventArgs failed = new NavigationFailedEventArgs(uri, ex);
                    if (NavigationFailed != null) NavigationFailed(this, failed);
                    if (failed.Handled) return;
                    throw;
                }
                page.Uri = uri;
            }
            if (from != null)
            {
                from.NavigatedFrom(new NavigationEventArgs(page, target));
                if (back == null) backStack.Push(from);
                else backStack.Pop();
            }
            string query = target.OriginalString.Contains('?') ? target.OriginalString.Substring(target.OriginalString.IndexOf('?') + 1) : "";
            page.NavigationContext = new NavigationContext(query.Split('&').Where(p => p.Length > 0)
                .ToDictionary(p => Uri.UnescapeDataString(p.Split('=')[0]), p => Uri.UnescapeDataString(p.Contains('=') ? p.Substring(p.IndexOf('=') + 1) : "")));
            page.NavigationService = service;
            Content = page;
            Show(true);
        }

        /// <summary>The current page is shown: OnNavigatedTo, Navigated (on navigation), then Loaded.</summary>
        internal void Show(bool navigated)
        {
            NavigationEventArgs args = new NavigationEventArgs(Page, Page.Uri);
            Page.NavigatedTo(args);
            if (navigated && Navigated != null) Navigated(this, args);
            Page.RaiseLoaded();
        }

        internal void Hide()
        {
            Page.NavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/")));
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }

    public class PhoneApplicationService : IApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public void StartService(ApplicationServiceContext context) { }
        public void StopService() { }

        internal void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        internal void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
        internal void RaiseActivated() { if (Activated != null) Activated(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); }
    }
}

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        internal static bool Updated;

        /// <summary>
        /// This stub only records that Update was called and raises a pending MediaStateChanged.
        /// XNA's Update also dispatches the framework's other queued events.
        /// </summary>
        public static void Update()
        {
            Updated = true;
            MediaPlayer.RaiseStateChanged();
        }
    }

    public static class TitleContainer
    {
        public static Stream OpenStream(string name)
        {
            return File.OpenRead(WindowsPhone.Phone.AppFile(name));
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState
    {
        Stopped,
        Playing,
        Paused
    }

    public sealed class Song
    {
        private Song() { }

        public string Name { get; private set; }
        internal Uri Uri { get; private set; }

        public static Song FromUri(string name, Uri uri)
        {
            return new Song { Name = name, Uri = uri };
        }
    }

    public sealed class MediaQueue
    {
        internal MediaQueue() { }

        public Song ActiveSong { get; internal set; }
    }

    public static class MediaPlayer
    {
        private static bool changed;
        private static readonly Stopwatch position = new Stopwatch();

        public static MediaState State { get; private set; }
        public static MediaQueue Queue { get; private set; } = new MediaQueue();

        /// <summary>
        /// The position is a Stopwatch started by Play, since no audio is decoded. It keeps growing
        /// past the song's length, and State stays Playing, where the phone's player would stop at
        /// the end.
        /// </summary>
        public static TimeSpan PlayPosition
        {
            get { return position.Elapsed; }
        }

        public static event EventHandler<EventArgs> MediaStateChanged;

        public static void Play(Song song)
        {
            if (!Framework.FrameworkDispatcher.Updated) throw new InvalidOperationException("FrameworkDispatcher.Update has not been called.");
            Queue.ActiveSong = song;
            position.Restart();
            SetState(MediaState.Playing);
            changed = true;
        }

        public static void Pause()
        {
            position.Stop();
            if (State == MediaState.Playing) SetState(MediaState.Paused);
        }

        /// <summary>
        /// Stop is internal here, called by Phone when the app is sent to the background. XNA's
        /// MediaPlayer exposes Stop publicly.
        /// </summary>
        internal static void Stop()
        {
            position.Reset();
            SetState(MediaState.Stopped);
        }

        private static void SetState(MediaState state)
        {
            changed |= State != state;
            State = state;
        }

        /// <summary>State changes reach the app later, from FrameworkDispatcher.Update, as on the phone.</summary>
        internal static void RaiseStateChanged()
        {
            if (!changed) return;
            changed = false;
            if (MediaStateChanged != null) MediaStateChanged(null, EventArgs.Empty);
        }

        internal static void Reset()
        {
            Stop();
            changed = false;
            Queue = new MediaQueue();
            MediaStateChanged = null;
            Framework.FrameworkDispatcher.Updated = false;
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>The app's settings, kept in a file in the folder that PHONE_SETTINGS_DIR names.</summary>
    public sealed class IsolatedStorageSettings
    {
        private static IsolatedStorageSettings current;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private string file;

        private IsolatedStorageSettings() { }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (current == null || current.file != FilePath) current = Load();
                return current;
            }
        }

        internal static string FilePath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("PHONE_SETTINGS_DIR");
                if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wpphone");
                return Path.Combine(folder, "settings.xml");
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public void Add(string key, object value) { values.Add(key, value); }
        public bool Contains(string key) { return values.ContainsKey(key); }
        public bool Remove(string key) { return values.Remove(key); }

        public bool TryGetValue<T>(string key, out T value)
        {
            object found;
            bool has = values.TryGetValue(key, out found);
            value = has ? (T)found : default(T);
            return has;
        }

        public void Save()
        {
            XElement root = new XElement("settings");
            foreach (KeyValuePair<string, object> pair in values.Where(p => p.Value != null))
            {
                XDocument value = new XDocument();
                using (XmlWriter writer = value.CreateWriter()) new DataContractSerializer(pair.Value.GetType()).WriteObject(writer, pair.Value);
                root.Add(new XElement("item", new XAttribute("key", pair.Key), new XAttribute("type", pair.Value.GetType().AssemblyQualifiedName), value.Root));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            root.Save(file);
        }

        internal static void Reset()
        {
            current = null;
        }

        private static IsolatedStorageSettings Load()
        {
            IsolatedStorageSettings settings = new IsolatedStorageSettings { file = FilePath };
            if (!File.Exists(FilePath)) return settings;
            foreach (XElement item in XElement.Load(FilePath).Elements("item"))
            {
                Type type = Type.GetType((string)item.Attribute("type"));
                if (type == null) continue;
                using (XmlReader reader = item.Elements().First().CreateReader())
                {
                    settings.values[(string)item.Attribute("key")] = new DataContractSerializer(type).ReadObject(reader);
                }
            }
            return settings;
        }
    }
}
