/*
 * Loads a help page bundled with the app package, rewrites every character above code 127 as an
 * HTML numeric character reference, and shows the result in the page's browser control once the
 * page raises Loaded. A separate helper writes a string as UTF-8 bytes into the application's
 * isolated storage, replacing any file of the same name, and returns that name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Wazup.Helpers;
using System.IO;
using System.Text;
using System.IO.IsolatedStorage;
using System.Windows.Resources;
using Microsoft.Xna.Framework;
using System.Json;

namespace WPPhoneRingPanorama.views
{
    public partial class About : PhoneApplicationPage
    {
        public About()
        {
            InitializeComponent();

            // The help content is pushed into the browser only from the Loaded handler, not from
            // the constructor.
            this.Loaded += new RoutedEventHandler(About_Loaded);
        }

        private void About_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // TitleContainer.OpenStream reads from the installed app package. Any failure
                // while opening, reading or converting is caught below, and its stack trace is
                // shown in a message box.
                using (StreamReader reader = new StreamReader(TitleContainer.OpenStream("html/help.html")))
                {
                    this.webBrowser1.NavigateToString(ConvertExtendedASCII(reader.ReadToEnd()));
                }
            }
            catch (Exception msgex)
            {
                MessageBox.Show(msgex.StackTrace);
            }
        }

        private string SaveStringToIsoStore(string content, string pagename)
        {
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();
            // An existing file with this name is deleted before a fresh one is created.
            if (storage.FileExists(pagename))
            {
                storage.DeleteFile(pagename);
            }

            // The content is encoded as UTF-8, so the stored file always holds the UTF-8 bytes of
            // the string.
            StreamResourceInfo sr = new StreamResourceInfo(new MemoryStream(UTF8Encoding.UTF8.GetBytes(content)), "html/text");
            using (BinaryReader br = new BinaryReader(sr.Stream))
            {
                byte[] data = br.ReadBytes((int)sr.Stream.Length);

                using (BinaryWriter writer = new BinaryWriter(storage.CreateFile(pagename)))
                {
                    writer.Write(data);
                    writer.Close();
                }
            }

            return pagename;
        }

        /// <summary>
        /// The output is built character by character. Codes up to 127 are kept as they are, and
        /// anything higher becomes "&amp;#N;" with its decimal code. For example, 'é' (233) becomes
        /// "&amp;#233;".
        /// </summary>
        private static string ConvertExtendedASCII(string HTML)
        {
            string retVal = "";

            char[] chars = HTML.ToCharArray();
            foreach(char c in chars)
            {
                if (System.Convert.ToInt32(c)>127)
                    retVal += "&#" + System.Convert.ToInt32(c) + ";";
                else
                    retVal += c;
            }
            return retVal;
        }
    }
}
