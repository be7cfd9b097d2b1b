/*
 * Downloads a URL's text asynchronously and passes the result to optional callbacks: the error one
 * on failure, or the success one with a reader over the text, then the finally one in either case.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WPPhoneRingPanorama.tools
{
    public class WebClientUtil
    {

        public static void ExecuteDownString(string url, Action<TextReader> onGetCompleted = null, Action<Exception> onError = null, Action onFinally = null)
        {
            WebClient downloader = new WebClient();
            // The handler is attached before the download starts, so it is in place when the
            // download completes.
            downloader.DownloadStringCompleted+=delegate(object sender, DownloadStringCompletedEventArgs e){
                try
                {
                    if (e.Error != null)
                    {
                        if (onError != null) onError(e.Error);
                        // On failure the success callback is skipped, but the finally block still
                        // runs.
                        return;
                    }

                    TextReader reader = new StringReader(e.Result);
                    if (onGetCompleted != null) onGetCompleted(reader);
                }
                finally
                {
                    // This runs even when a callback throws.
                    if (onFinally != null) onFinally();
                }
            
            
            
            };
            downloader.DownloadStringAsync(new Uri(url));
        }
        
    }
}
