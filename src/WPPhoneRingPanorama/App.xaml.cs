/*
 * Holds the state that pages share through App.Current: the picked ring, the home page data, the
 * ring lists and a cache of music-box contents. getSessionKey sends the stored phone number to the
 * server. On success it saves the returned session key and an iscrbtuser flag in isolated
 * settings, then runs an optional callback. On deactivation the shared objects and any playing
 * song go into the transient phone state, and activation reads them back and removes them. Closing
 * drops the session key, so a new one must be requested after the next launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Json;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WPPhoneRingPanorama;
using WPPhoneRingPanorama.ViewModels;
using System.Text;
using WPPhoneRingPanorama.tools;
using Microsoft.Xna.Framework.Media;

namespace WPPhoneRingPanorama
{
    public partial class App : Application
    {
        /// <summary>
        /// The ring last picked; RingBoxOperate uses it as its box when opened without RingBoxInfo,
        /// and overwrites it with a ring from the box before opening a single-ring page.
        /// </summary>
        public RingInfoMode ringInfo { get; set; }
        /// <summary>
        /// Home page data; RingBoxOperate checks it for null, compares its ringInfo.crbtProId with
        /// the open box and replaces that ring after a successful set-default request.
        /// </summary>
        public ShouYeMode shouYeData { get; set; }

        /// <summary>
        /// Carried across deactivation together with the other shared objects in
        /// Application_Deactivated and Application_Activated.
        /// </summary>
        public List<RingInfoMode> userCrbtLib{get;set;}
        public List<RingInfoMode> recommCrbtList { get; set; }

        /// <summary>
        /// Created on first access, so musicBoxRingDictionary never returns null.
        /// </summary>
        private Dictionary<string, List<RingInfoMode>> musicBoxRingMap;
        /// <summary>
        /// Maps a box's crbtProId to its rings; RingBoxOperate adds an entry after a full download,
        /// so reopening that box reads from here instead of the server.
        /// </summary>
        public Dictionary<string, List<RingInfoMode>> musicBoxRingDictionary
        {
            get
            {
                if (musicBoxRingMap == null)
                {
                    musicBoxRingMap = new Dictionary<string, List<RingInfoMode>>();
                }
                return musicBoxRingMap;
            }
        }

        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }
        public int registercount = 0;

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // The frame rate counter setting is only touched with a debugger attached, and here it
            // is switched off.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = false;
            }

            InitializeComponent();
            // Builds the root frame; it becomes the visible root only after its first navigation
            // completes.
            InitializePhoneApplication();
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        /// <summary>
        /// Precondition: a phone number saved under FIELD_USER_PHONE_NUM; without it the method
        /// returns at once and action never runs. action also never runs on a network error or an
        /// errorcode reply. In those cases the settings keep their previous values and the caller
        /// gets no signal.
        /// </summary>
        public static void getSessionKey(Action action = null)
        {
            if (!IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_PHONE_NUM"))
            {
                return;
            }
            string phonenum = (string)IsolatedStorageSettings.ApplicationSettings["FIELD_USER_PHONE_NUM"];
            // The digits of this string steer how getMd5 splits the phone number; the number,
            // these digits and the hash all go into the request path.
            string randomnum = "3425";
            string mdstr = getMd5(phonenum, randomnum);

            // laji carries DateTime.Now.Millisecond (0 to 999), so repeated calls usually differ
            // in URL; appversion is fixed to "1".
            string url = string.Format("http://apps.crbt-service.example/android/server/recognizeuser/{0}/{1}/{2}.do?laji={6}&phonetype={3}&sdkversion={4}&appversion={5}", phonenum, randomnum, mdstr, AppConfig.phonetype, AppConfig.sdkversion,"1",DateTime.Now.Millisecond.ToString());
            Uri address = new Uri(url);
            WebClient client = new WebClient();
            client.DownloadStringAsync(address);
            // The handler runs when the download finishes, after getSessionKey has already
            // returned.
            client.DownloadStringCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    return;
                }
                TextReader reader = new StringReader(e.Result);
                // The body is parsed as a JSON object; an errorcode key means the server refused
                // this number, and nothing is stored.
                JsonValue json = JsonValue.Load(reader);
                if (json.ContainsKey("errorcode"))
                {
                    return;
                }
                //服务器认可该手机，将手机属性json对象的信息记录下来
                if (IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_SESSION_KEY"))
                {
                    // Assigning through the indexer when the key exists and Add otherwise store
                    // the same value either way.
                    IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"] = (string)json["sessionkey"];
                }
                else
                {
                    IsolatedStorageSettings.ApplicationSettings.Add("FIELD_USER_SESSION_KEY", (string)json["sessionkey"]);
                }
                // Only the exact string "true" maps to "1"; any other value, including "True", is
                // stored as "0".
                string isopen = "true".Equals((string)json["iscrbtuser"]) ? "1" : "0";
                if (IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_IS_OPEN_CRBT"))
                {
                    IsolatedStorageSettings.ApplicationSettings["FIELD_USER_IS_OPEN_CRBT"] = isopen;
                }
                else
                {
                    IsolatedStorageSettings.ApplicationSettings.Add("FIELD_USER_IS_OPEN_CRBT", isopen);
                }
                // Saved before the callback, so the action already sees the new key in settings.
                IsolatedStorageSettings.ApplicationSettings.Save();
                if (action != null)
                {
                    action();
                }
                return;
            };
        }

        //编码拆分的字符混合:   
        private static string getMd5(string phonenum, string randomnum)
        {
            // For each digit d of randomnum, appends d and then the next d characters of the phone
            // number. Example with digits "21" and number "12345": "2" plus "12" leaves "345",
            // then "1" plus "3" leaves "45", giving "21213"; characters left after the last digit
            // are not used.
            StringBuilder sb = new StringBuilder();
            string phonenumtemp = phonenum;
            int tempNum = 0;

            for (int i = 0, length = randomnum.Length; i < length; i++)
            {
                // int.Parse throws FormatException if randomnum holds a non-digit character.
                tempNum = int.Parse(randomnum.ElementAt(i).ToString());
                sb.Append(tempNum);
                // When the remaining number is no longer than d, all of it is appended and the
                // loop stops early.
                if (phonenumtemp.Length > tempNum)
                {
                    sb.Append(phonenumtemp.Substring(0, tempNum));
                    phonenumtemp = phonenumtemp.Substring(tempNum);
                }
                else
                {
                    sb.Append(phonenumtemp.Substring(0, phonenumtemp.Length));
                    break;
                }
            }
            // The mixed string goes through MD5Core.GetHashString and the result is lower-cased.
            return MD5Core.GetHashString(sb.ToString()).ToLower();
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Relies on Application_Deactivated having stored all four keys; each is removed right
            // after reading so the next deactivation can Add them again without a duplicate-key
            // error.
            shouYeData = (ShouYeMode)PhoneApplicationService.Current.State["shouYeData"];
            PhoneApplicationService.Current.State.Remove("shouYeData");
            userCrbtLib = (List<RingInfoMode>)PhoneApplicationService.Current.State["userCrbtLib"];
            PhoneApplicationService.Current.State.Remove("userCrbtLib");
            recommCrbtList = (List<RingInfoMode>)PhoneApplicationService.Current.State["recommCrbtList"];
            PhoneApplicationService.Current.State.Remove("recommCrbtList");
            ringInfo = (RingInfoMode)PhoneApplicationService.Current.State["ringInfo"];
            PhoneApplicationService.Current.State.Remove("ringInfo");
            // Playback is restored only if a song was playing at deactivation;
            // InvalidOperationException from the media calls is caught, so activation still
            // completes.
            if (PhoneApplicationService.Current.State.ContainsKey("currentSong"))
            {
                try
                {
                    string currentSong = (string)PhoneApplicationService.Current.State["currentSong"];
                    
                    MediaPlayer.PlayPosition.Add((TimeSpan)PhoneApplicationService.Current.State["PlayPosition"]);
                    PhoneApplicationService.Current.State.Remove("currentSong");
                    PhoneApplicationService.Current.State.Remove("PlayPosition");
                    // The stored string is used both as the song name and as its absolute URI.
                    MediaPlayer.Play(Song.FromUri(currentSong, new Uri(currentSong, UriKind.Absolute)));
                }
                catch (InvalidOperationException) { }
            }
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // Ensure that required application state is persisted here.
            PhoneApplicationService.Current.State.Add("shouYeData", shouYeData);
            // Add needs the key to be absent, which holds because Application_Activated removed
            // the previous entries.
            PhoneApplicationService.Current.State.Add("userCrbtLib", userCrbtLib);
            PhoneApplicationService.Current.State.Add("recommCrbtList", recommCrbtList);
            PhoneApplicationService.Current.State.Add("ringInfo", ringInfo);
            // Only a song in the Playing state is recorded, and any exception while reading the
            // queue is ignored so deactivation still finishes.
            if (MediaPlayer.State == MediaState.Playing)
            {
                try
                {
                    PhoneApplicationService.Current.State.Add("currentSong", MediaPlayer.Queue.ActiveSong.Name);
                    PhoneApplicationService.Current.State.Add("PlayPosition", MediaPlayer.PlayPosition);
                }
                catch { }
            }
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // After closing, pages that look up FIELD_USER_SESSION_KEY find none until
            // getSessionKey succeeds again, and they show their session-expired message.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_SESSION_KEY"))
            {
                IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_USER_SESSION_KEY");
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // A QuitException skips the debugger break; Handled is never set here for any
            // exception.
            if (e.ExceptionObject is QuitException)
            {
                return;
            }
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // Guards against building a second frame and subscribing its handlers twice.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // Makes the frame the root visual on its first navigation; that handler then
            // unsubscribes itself.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
