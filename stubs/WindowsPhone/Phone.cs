// Stand-in for the phone itself: it starts the app, runs its UI thread (a queue with a
// SynchronizationContext, so WebClient calls back on it), delivers taps, typed text and keys,
// answers message boxes, and shows the current page as a text screen.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using System.IO.IsolatedStorage;

namespace WindowsPhone
{
    public static class Phone
    {
        private static readonly object gate = new object();
        private static readonly Queue<Action> queue = new Queue<Action>();
        private static int outstanding;
        private static long work;
        private static Dictionary<string, FrameworkElement> numbered = new Dictionary<string, FrameworkElement>();

        internal static readonly List<DispatcherTimer> Timers = new List<DispatcherTimer>();
        internal static Control Focused;
        internal static PhoneApplicationFrame Frame;

        public static Assembly AppAssembly { get; private set; }
        public static Application App { get; private set; }
        /// <summary>The app has ended: closed with Back, or an exception that it did not handle.</summary>
        public static bool Ended { get; private set; }
        public static bool InBackground { get; private set; }
        /// <summary>What ended the app, where an exception did.</summary>
        public static Exception Crash { get; private set; }

        /// <summary>Every message box shown: caption, then text.</summary>
        public static readonly List<string> Messages = new List<string>();
        /// <summary>The user's answers to the next OK/Cancel message boxes; OK where none is queued.</summary>
        public static readonly Queue<MessageBoxResult> Answers = new Queue<MessageBoxResult>();
        /// <summary>Asks the user at the screen; where it is set, message boxes wait for it.</summary>
        public static Func<string, MessageBoxResult> AskUser;

        /// <summary>Starts the app as the phone does, with a fresh frame, media player and dispatcher.</summary>
        public static void Start(Assembly appAssembly)
        {
            lock (gate) { queue.Clear(); outstanding = 0; }
            Timers.Clear();
            Messages.Clear();
            Answers.Clear();
            Focused = null;
            Frame = null;
            Ended = InBackground = false;
            Crash = null;
            MediaPlayer.Reset();
            IsolatedStorageSettings.Reset();
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            AppAssembly = appAssembly;
            Type appType = appAssembly.GetTypes().First(t => typeof(Application).IsAssignableFrom(t));
            string start = (string)XElement.Load(AppFile("Properties/WMAppManifest.xml")).Descendants("DefaultTask").First().Attribute("NavigationPage");
            Post(() =>
            {
                App = (Application)Activator.CreateInstance(appType);
                foreach (IApplicationService service in App.ApplicationLifetimeObjects.OfType<IApplicationService>())
                {
                    service.StartService(new ApplicationServiceContext());
                }
                if (PhoneApplicationService.Current != null) PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri("/" + start, UriKind.Relative));
            });
            RunUntilIdle();
        }

        /// <summary>A file of the app: "/Assembly;component/path" or a plain relative path.</summary>
        public static string AppFile(string uri)
        {
            int component = uri.IndexOf(";component/", StringComparison.Ordinal);
            string relative = component >= 0 ? uri.Substring(component + ";component/".Length) : uri.TrimStart('/');
            return Path.Combine(Path.GetDirectoryName(AppAssembly.Location), relative);
        }

        internal static void Post(Action action)
        {
            lock (gate)
            {
                queue.Enqueue(action);
                work++;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs queued work, waits for outstanding network calls, ticks the started timers, until nothing new happens.</summary>
        public static void RunUntilIdle()
        {
            while (!Ended)
            {
                Drain();
                long before;
                lock (gate) before = work;
                foreach (DispatcherTimer timer in Timers.ToList()) Run(timer.RaiseTick);
                Drain();
                lock (gate) if (work == before) break;
            }
        }

        private static void Drain()
        {
            while (!Ended)
            {
                Action next;
                lock (gate)
                {
                    while (queue.Count == 0 && outstanding > 0)
                    {
                        if (!Monitor.Wait(gate, TimeSpan.FromSeconds(100))) outstanding = 0;
                    }
                    if (queue.Count == 0) return;
                    next = queue.Dequeue();
                }
                Run(next);
            }
        }

        /// <summary>Runs one item on the UI thread, then lets bindings catch up; what escapes goes to UnhandledException.</summary>
        private static void Run(Action action)
        {
            if (Ended) return;
            try
            {
                action();
                Refresh();
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                if (App == null || !App.RaiseUnhandled(ex))
                {
                    Crash = ex;
                    End();
                }
            }
        }

        private static void Refresh()
        {
            if (Frame != null && Frame.Page != null) Refresh(Frame.Page);
        }

        private static void Refresh(FrameworkElement element)
        {
            foreach (Binding binding in element.Bindings) binding.Update();
            if (element is ListBox) ((ListBox)element).SyncItems();
            foreach (FrameworkElement child in element.VisualChildren.ToList()) Refresh(child);
        }

        internal static IEnumerable<FrameworkElement> Descendants(FrameworkElement root)
        {
            yield return root;
            foreach (FrameworkElement child in root.VisualChildren)
            {
                foreach (FrameworkElement e in Descendants(child)) yield return e;
            }
        }

        /// <summary>The phone ends the app (the launcher's quit): settings are written, services stopped.</summary>
        public static void End()
        {
            if (Ended) return;
            Ended = true;
            IsolatedStorageSettings.ApplicationSettings.Save();
            if (App == null) return;
            foreach (IApplicationService service in App.ApplicationLifetimeObjects.OfType<IApplicationService>()) service.StopService();
        }

        internal static MessageBoxResult ShowMessage(string caption, string text, MessageBoxButton button)
        {
            Messages.Add(caption + "\n" + text);
            if (AskUser != null) return AskUser(Screen(caption + "\n" + text));
            // No dialog is drawn and nothing waits for a tap, unlike the phone's modal message
            // box. The answer comes from AskUser where it is set. Otherwise an OKCancel box takes
            // the next queued answer, and any other box, or an OKCancel box with nothing queued,
            // gives OK.
            return button == MessageBoxButton.OKCancel && Answers.Count > 0 ? Answers.Dequeue() : MessageBoxResult.OK;
        }

        /// <summary>The Back key: the page may cancel it; else back to the previous page, or on the first page the app closes.</summary>
        public static string Back()
        {
            return Do(() =>
            {
                CancelEventArgs args = new CancelEventArgs();
                Frame.Page.BackKeyPress(args);
                if (args.Cancel) return;
                if (Frame.CanGoBack)
                {
                    Frame.GoBack();
                    return;
                }
                PhoneApplicationService.Current.RaiseClosing();
                End();
            });
        }

        /// <summary>The Start key: the app goes to the background.</summary>
        public static string Leave()
        {
            return Do(() =>
            {
                Frame.Hide();
                PhoneApplicationService.Current.RaiseDeactivated();
                MediaPlayer.Stop();
                InBackground = true;
            });
        }

        /// <summary>The user returns to the app.</summary>
        public static string Resume()
        {
            if (!InBackground) return "The app is not in the background.";
            return Do(() =>
            {
                InBackground = false;
                PhoneApplicationService.Current.RaiseActivated();
                Frame.Show(false);
            });
        }

        /// <summary>Runs one typed command and gives the screen after it.</summary>
        public static string Command(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : "";
            if (Ended) return "The app has ended.";
            if (InBackground && verb != "resume") return "The app is in the background: resume returns to it.";
            switch (verb)
            {
                case "back": return Back();
                case "start": return Leave();
                case "resume": return Resume();
                case "ok":
                case "cancel": return "No message box is showing.";
                case "tap":
                case "type":
                case "select":
                    if (words.Length < 2) break;
                    FrameworkElement element = Find(words[1]);
                    if (element == null) return "No element " + words[1] + " on this screen.";
                    if (!IsShown(element)) return words[1] + " is not shown.";
                    if (element is Control && !((Control)element).IsEnabled) return words[1] + " is disabled.";
                    string rest = words.Length > 2 ? words[2] : "";
                    if (verb == "type" && element is TextBox) return Do(() => { ((TextBox)element).Text = ""; foreach (char c in rest) ((TextBox)element).Type(c); });
                    if (verb == "select" && element is ListBox) return Do(() => ((ListBox)element).SelectedIndex = int.Parse(rest));
                    if (verb == "tap" && element is ListBox)
                    {
                        string[] item = rest.Split(' ');
                        int index = int.Parse(item[0]);
                        FrameworkElement target = item.Length < 2 ? null : Find(((ListBox)element).Items[index], item[1]);
                        if (target == null) return "No element " + rest + " in " + words[1] + ".";
                        element = target;
                    }
                    if (verb == "tap" && element is ButtonBase) return Do(((ButtonBase)element).Tap);
                    if (verb == "tap" && element is Control) return Do(() => ((Control)element).Focus());
                    return "Cannot " + verb + " " + words[1] + ".";
            }
            return "Commands: tap X, type X text, select LIST N, tap LIST N X, back, start, resume, ok, cancel, quit.";
        }

        private static string Do(Action action)
        {
            Post(action);
            RunUntilIdle();
            return Screen();
        }

        private static FrameworkElement Find(string name)
        {
            FrameworkElement found;
            if (numbered.TryGetValue(name, out found)) return found;
            return Frame.Page == null ? null : Descendants(Frame.Page).FirstOrDefault(e => e.Name == name);
        }

        private static FrameworkElement Find(FrameworkElement item, string name)
        {
            Dictionary<string, FrameworkElement> local = new Dictionary<string, FrameworkElement>();
            Render(item, new StringBuilder(), "", local);
            FrameworkElement found;
            return local.TryGetValue(name, out found) ? found : Descendants(item).FirstOrDefault(e => e.Name == name);
        }

        private static bool IsShown(FrameworkElement element)
        {
            for (FrameworkElement e = element; e != null; e = e.Parent)
            {
                if (e.Visibility != Visibility.Visible) return false;
            }
            return true;
        }

        /// <summary>The screen: the page's visible elements in tree order, each with its name or number.</summary>
        public static string Screen(string messageBox = null)
        {
            StringBuilder sb = new StringBuilder();
            if (Ended) sb.AppendLine(Crash == null ? "[the app has closed]" : "[the app has ended: " + Crash.GetType().Name + ": " + Crash.Message + "]");
            else if (InBackground) sb.AppendLine("[the app is in the background]");
            else if (Frame != null && Frame.Page != null)
            {
                sb.AppendLine("== " + Frame.Page.GetType().Name + " ==");
                numbered = new Dictionary<string, FrameworkElement>();
                Render(Frame.Page, sb, "", numbered);
            }
            if (messageBox != null)
            {
                sb.AppendLine("+-- message box (ok / cancel) --");
                foreach (string line in messageBox.Split('\n')) sb.AppendLine("| " + line);
            }
            return sb.ToString().TrimEnd();
        }

        private static void Render(FrameworkElement e, StringBuilder sb, string indent, Dictionary<string, FrameworkElement> numbers)
        {
            if (e.Visibility != Visibility.Visible) return;
            string line = Describe(e);
            if (line != null)
            {
                string label = e.Name;
                if (string.IsNullOrEmpty(label))
                {
                    label = "#" + (numbers.Count + 1);
                    numbers[(numbers.Count + 1).ToString()] = e;
                }
                if (e is Control && !((Control)e).IsEnabled) line += " (disabled)";
                sb.AppendLine(indent + label + " " + line);
            }
            ListBox list = e as ListBox;
            if (list != null)
            {
                for (int i = 0; i < list.Items.Count; i++)
                {
                    sb.AppendLine(indent + "  item " + i + ":");
                    Render(list.Items[i], sb, indent + "    ", new Dictionary<string, FrameworkElement>());
                }
                return;
            }
            foreach (FrameworkElement child in e.VisualChildren) Render(child, sb, indent, numbers);
        }

        private static string Describe(FrameworkElement e)
        {
            if (e is TextBlock) return ((TextBlock)e).Text.Length == 0 ? null : "\"" + ((TextBlock)e).Text.Replace("\n", "\\n").Trim() + "\"";
            if (e is TextBox) return "[text box] \"" + ((TextBox)e).Text + "\"" + (Focused == e ? " (focus)" : "");
            if (e is RadioButton) return "[radio " + (((RadioButton)e).IsChecked == true ? "x" : " ") + "] " + ((RadioButton)e).Content;
            if (e is ButtonBase) return "[button] " + (((ButtonBase)e).Content ?? Picture(((ButtonBase)e).Background is ImageBrush ? ((ImageBrush)((ButtonBase)e).Background).ImageSource : null));
            if (e is ProgressBar) return ((ProgressBar)e).IsIndeterminate ? "[progress]" : null;
            if (e is Image) return "[image] " + Picture(((Image)e).Source);
            if (e is ListBox) return "[list] " + ((ListBox)e).Items.Count + " items";
            if (e is WebBrowser) return "[browser] " + System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(((WebBrowser)e).Html, "(<[^>]*>|\\s)+", " ")).Trim();
            return null;
        }

        private static string Picture(ImageSource source)
        {
            if (source is BitmapImage && ((BitmapImage)source).UriSource != null) return Path.GetFileName(((BitmapImage)source).UriSource.OriginalString);
            return "";
        }

        /// <summary>The UI thread's SynchronizationContext: posts go to the queue, and async operations are counted.</summary>
        private class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Phone.Post(() => d(state));
            }

            public override void OperationStarted()
            {
                lock (gate) { outstanding++; work++; }
            }

            public override void OperationCompleted()
            {
                lock (gate) { outstanding--; Monitor.PulseAll(gate); }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
