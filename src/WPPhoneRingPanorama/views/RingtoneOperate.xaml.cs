/*
 * Shows a single ringtone taken from the App object and lets the user preview it, set it as the
 * default ring, delete it or buy it. The "pagetype" query value and the user's ring library decide
 * which action buttons are visible. Each server action builds a URL from the stored session key
 * and the ring's crbtProId, then calls WebClientUtil.ExecuteDownString with a success callback, an
 * error callback and a final callback. A reply of "0", or any reply not starting with "-", counts
 * as success, and isExecuting stays true while a request is in flight. The shared XNA MediaPlayer
 * plays previews, and its state-change event is subscribed only while the page is navigated to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using WPPhoneRingPanorama.ViewModels;
using WPPhoneRingPanorama.tools;
using System.Windows.Media.Imaging;

namespace WPPhoneRingPanorama.views
{
    public partial class RingtoneOperate : PhoneApplicationPage
    {
        /// <summary>
        /// The ring this page acts on. OnNavigatedTo reassigns it from App.ringInfo on every visit,
        /// and every handler below reads crbtProId, address and songName from it.
        /// </summary>
        public static readonly DependencyProperty RingInfoProperty = 
            DependencyProperty.Register("RingInfo", typeof(RingInfoMode), typeof(RingtoneOperate), new PropertyMetadata(null));
        public RingInfoMode RingInfo { get { return (RingInfoMode)GetValue(RingInfoProperty); } set { SetValue(RingInfoProperty, value); } }


        /// <summary>
        /// True while a server request is outstanding. Because the page is its own DataContext,
        /// bindings can read it, and each request path has to set it back to false.
        /// </summary>
        public static readonly DependencyProperty isExecutingProperty=
           DependencyProperty.Register("isExecuting", typeof(Boolean), typeof(RingtoneOperate), new PropertyMetadata(false));
        public Boolean isExecuting { get { return (Boolean)GetValue(isExecutingProperty); } set { SetValue(isExecutingProperty, value); } }



            

        /// <summary>
        /// Kept in a field so that OnNavigatedTo and OnNavigatedFrom add and remove the very same
        /// delegate instance.
        /// </summary>
        private EventHandler<EventArgs> MediaStateChangedHandler;
        public RingtoneOperate()
        {
            // Set before InitializeComponent, so bindings created while the XAML loads already
            // resolve against this page's properties.
            this.DataContext = this;
            InitializeComponent();
            this.MediaStateChangedHandler = new EventHandler<EventArgs>(MediaPlayer_MediaStateChanged);
            this.Loaded += new RoutedEventHandler(RingtoneOperate_Loaded);
            
           
        }

        /// <summary>
        /// Restores the pause icon when the page comes back after leaving while playback was
        /// running, as recorded by OnNavigatedFrom.
        /// </summary>
        private void RingtoneOperate_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.State.ContainsKey("iscrbtplaying"))
            {
                // The flag must be removed after use, because OnNavigatedFrom uses Add, which
                // throws if the key is already present.
                this.State.Remove("iscrbtplaying");
                Uri uri = new Uri("/WPPhoneRingPanorama;component/icons/pause.png", UriKind.Relative);
                this.img_play.Source = new BitmapImage(uri);
            }
        }
       

        /// <summary>
        /// Unsubscribing stops the application-wide player from updating this page's image while it
        /// is not shown. The playing flag is saved to page State for RingtoneOperate_Loaded.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            MediaPlayer.MediaStateChanged-=MediaStateChangedHandler;
            if (MediaPlayer.State == MediaState.Playing)
            {
                this.State.Add("iscrbtplaying", true);
            }
            base.OnNavigatedFrom(e);
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
          
            RingInfo = (Application.Current as App).ringInfo;
            MediaPlayer.MediaStateChanged +=MediaStateChangedHandler;
            if (this.NavigationContext.QueryString.ContainsKey("pagetype"))
            {
                String pageType = this.NavigationContext.QueryString["pagetype"];
                
                // Owning the ring takes priority over the page type. For example, with pagetype
                // "recomcrbtlist" and a crbtProId found in userCrbtLib, this branch runs, so buy
                // is hidden. Delete and set-default stay visible unless the ring is also the
                // current default.
                if ("crbtlib".Equals(pageType)||isUserCrbt(this.RingInfo.crbtProId))
                {
                    this.stackPanel_buy.Visibility = System.Windows.Visibility.Collapsed;
                    this.btn_buy.Visibility = System.Windows.Visibility.Collapsed;
                    if (isDefaultCrbt(this.RingInfo.crbtProId))
                    {
                        this.stackPanel_del.Visibility = System.Windows.Visibility.Collapsed;
                        this.btn_del.Visibility = System.Windows.Visibility.Collapsed;
                        this.stackPanel_setdefalut.Visibility = System.Windows.Visibility.Collapsed;
                        this.btn_setdefault.Visibility = System.Windows.Visibility.Collapsed;

                    }
                }


                else if ("recomcrbtlist".Equals(pageType)||"boxcrbtlib".Equals(pageType))
                {
                    this.stackPanel_setdefalut.Visibility = System.Windows.Visibility.Collapsed;
                    this.stackPanel_del.Visibility = System.Windows.Visibility.Collapsed;
                    this.btn_setdefault.Visibility = System.Windows.Visibility.Collapsed;
                    this.btn_del.Visibility = System.Windows.Visibility.Collapsed;


                    // Thickness is a struct, so it is copied, changed and then assigned back. This
                    // moves the buy row up to the set-default row's top margin and leaves no gap.
                    Thickness top = stackPanel_buy.Margin;
                    top.Top = stackPanel_setdefalut.Margin.Top;
                    stackPanel_buy.Margin = top;
                    btn_buy.Margin = top;
                }
               

                // The active song's Name is compared with the ring's address because StartPlaySong
                // creates songs whose name is the address.
                if (MediaPlayer.State == MediaState.Playing && RingInfo.address.Equals(MediaPlayer.Queue.ActiveSong.Name))
                {
                    (img_play.Source as BitmapImage).UriSource = new Uri("icons/pause.png", UriKind.Relative);
                }


            }



        }

       

        /// <summary>
        /// Linear scan of the user's ring library by crbtProId. It returns false when the library
        /// is null or has no match, and stops at the first match.
        /// </summary>
        private Boolean isUserCrbt(string crbtproid)
        {
            Boolean bl = false;
            List<RingInfoMode> userCrbtLib=(Application.Current as App).userCrbtLib;
           if(userCrbtLib==null){
               return bl;
           }
           foreach (RingInfoMode r in userCrbtLib)
            {
                if (crbtproid.Equals(r.crbtProId))
                {
                    bl = true;
                    break;
                }
            }
            return bl;
        }
        /// <summary>
        /// The default ring is the one stored in shouYeData.ringInfo. With no shouYeData, no ring
        /// counts as default.
        /// </summary>
        private Boolean isDefaultCrbt(string crbtproid)
        {
            if ((Application.Current as App).shouYeData == null)
            {
                return false;
            }
            return crbtproid.Equals((Application.Current as App).shouYeData.ringInfo.crbtProId);
        }
        /// <summary>
        /// Works as a toggle. When the player is paused or stopped, this ring starts. When another
        /// song is playing, playback switches to this ring. When this ring is playing, it pauses.
        /// </summary>
        private void btn_play_Click(object sender, RoutedEventArgs e)
        {

            if (MediaPlayer.State == MediaState.Paused || MediaPlayer.State == MediaState.Stopped)
            {

                StartPlaySong(RingInfo.address);


            }
            else if (MediaPlayer.State == MediaState.Playing)
            {

                if (!RingInfo.address.Equals(MediaPlayer.Queue.ActiveSong.Name))
                {
                    StartPlaySong(RingInfo.address);
                }
                else
                {
                    StopPlayingSong();

                }



            }
           
            
        }

        private void btn_setdefault_Click(object sender, RoutedEventArgs e)
        {

            // Setting a default is refused while random play mode is selected on the home data.
            if ((Application.Current as App).shouYeData != null
                && (Application.Current as App).shouYeData.isSuiJiPlaymodeChecked)
            {
                MessageBox.Show("很抱歉，只有\"固定播放模式\"才能尝试设置默认铃声！\n请尝试在首页修改播放模式", "提示：", MessageBoxButton.OK);
                return;
            }
            string usersessionkey = "";
            string url = "";
            // The URL stays empty when no session key is stored, and the check below then aborts.
            // Song and singer names are escaped because they go into the query string.
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<string>("FIELD_USER_SESSION_KEY", out usersessionkey))
            {
                url = string.Format("http://apps.ringback.example/android/crbt/setdefaultring/{0}/{1}.do?songName={2}&singerName={3}",
                                      usersessionkey, this.RingInfo.crbtProId, Uri.EscapeDataString(RingInfo.songName), Uri.EscapeDataString(RingInfo.singerName));
            }
            if ("".Equals(url))
            {
                MessageBox.Show("会话id失效！设置失败！");
                return;

            }


            // Raised before the request. The final callback lowers it whether the request succeeds
            // or fails.
            isExecuting = true;

            WebClientUtil.ExecuteDownString(url, (TextReader tr) =>
            {
                string result = tr.ReadToEnd();
                // For example, "-3" is treated as a failure and shown after the message, while "0"
                // or "ok" is treated as success.
                if ("0".Equals(result) || !result.StartsWith("-"))
                {


                    MessageBox.Show("设置默认铃声《" + RingInfo.songName + "》成功！");


                    // The updated home data is stored under "shouye" so the new default survives a
                    // restart.
                    ShouYeMode shouYe = (Application.Current as App).shouYeData;
                    if (shouYe != null)
                    {
                        shouYe.ringInfo = RingInfo;

                        IsolatedStorageSettings.ApplicationSettings["shouye"] = shouYe;
                    }



                    // The same buttons are hidden here that OnNavigatedTo hides for a default
                    // ring, so the page matches what it would show on a fresh visit.
                    this.stackPanel_setdefalut.Visibility = Visibility.Collapsed;
                    this.btn_setdefault.Visibility = Visibility.Collapsed;
                    this.btn_del.Visibility = Visibility.Collapsed;
                    this.stackPanel_del.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MessageBox.Show("设置默认铃声《" + RingInfo.songName + "》失败！" + result);

                }


            }, (Exception ex) =>
            {
                MessageBox.Show(ex.Message);

            }, () => { isExecuting = false; });
           
        }

        /// <summary>
        /// Asks for confirmation first, then sends the delete request with the session key and
        /// crbtProId.
        /// </summary>
        private void btn_del_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("您确定要删除铃声《" + RingInfo.songName + "》吗？","删除提醒：", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                return;
            }
            string usersessionkey = "";
            string url = "";
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue<string>("FIELD_USER_SESSION_KEY", out usersessionkey))
            {
                url = string.Format("http://apps.ringback.example/android/crbt/delring/{0}/{1}.do",
                                      usersessionkey, RingInfo.crbtProId);
            }
            if ("".Equals(url))
            {
                MessageBox.Show("会话id失效！设置失败！");
                return;

            }
            isExecuting = true;

            WebClientUtil.ExecuteDownString(url, (TextReader tr) =>
            {
                string result = tr.ReadToEnd();
                if ("0".Equals(result) || !result.StartsWith("-"))
                {
                    // The preview is paused if it is this ring, so a deleted ring does not keep
                    // playing.
                    if (MediaPlayer.State == MediaState.Playing && RingInfo.address.Equals(MediaPlayer.Queue.ActiveSong.Name))
                    {
                        StopPlayingSong();
                    }

                    MessageBox.Show("删除铃声《" + RingInfo.songName + "》成功！");
                    // The ring is stored under "ringinfo" with isNewer cleared before the app
                    // returns to MainPage.
                    RingInfo.isNewer = false;
                    IsolatedStorageSettings.ApplicationSettings["ringinfo"] = RingInfo;
                    this.NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
                }
                else
                {
                    MessageBox.Show("删除铃声《" + RingInfo.songName + "》失败！" + result);

                }


            }, (Exception ex) =>
            {
                MessageBox.Show(ex.Message);

            }, () => { isExecuting = false; });
        }

        /// <summary>
        /// Confirms the purchase first, and then requires a stored phone number, which is sent
        /// along with the session key.
        /// </summary>
        private void btn_buy_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("您确定要购买铃声《" + RingInfo.songName + "》吗？", "购买提示:", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                return;
            }

            string usersessionkey = "";
            string url = "";
            string phonenum = "";
            if (!(IsolatedStorageSettings.ApplicationSettings.TryGetValue<string>("FIELD_USER_SESSION_KEY", out usersessionkey)))
            {
                usersessionkey = "123456";
            }


            if (!(IsolatedStorageSettings.ApplicationSettings.TryGetValue<string>("FIELD_USER_PHONE_NUM", out phonenum)))
            {
                MessageBox.Show("手机号码不存在，请检查！");
                return;
            }

            url = string.Format("http://apps.ringback.example/android/crbt/buyring/{0}/{1}.do?phonenum={2}&chanle=YOUR_CHANNEL_ID",
                                      usersessionkey, RingInfo.crbtProId, phonenum);


            if ("".Equals(url))
            {
                MessageBox.Show("会话id失效！设置失败！");
                return;

            }
            // Unlike the other actions, the final callback is null here. The success path must
            // keep isExecuting true while setDefaultCrbt runs its own request, so each branch
            // clears the flag itself.
            isExecuting = true;

            WebClientUtil.ExecuteDownString(url, (TextReader tr) =>
            {
                string result = tr.ReadToEnd();
                if ("0".Equals(result) || !result.StartsWith("-"))
                {
                    
                    // After a purchase, isNewer is set and the ring is stored under "ringinfo",
                    // then the buy controls are hidden.
                    RingInfo.isNewer = true;
                    IsolatedStorageSettings.ApplicationSettings["ringinfo"] = RingInfo;
                    this.stackPanel_buy.Visibility = System.Windows.Visibility.Collapsed;
                    this.btn_buy.Visibility = System.Windows.Visibility.Collapsed;
                    
                    // In random play mode the purchase ends here. Otherwise a second request also
                    // makes the ring the default.
                    if ((Application.Current as App).shouYeData != null &&(Application.Current as App).shouYeData.isSuiJiPlaymodeChecked)
                    {
                        isExecuting = false;
                        MessageBox.Show("购买铃声《" + RingInfo.songName + "》成功！");
                        return;
                    }
                    setDefaultCrbt();
                   


                }
                else
                {
                    isExecuting = false;
                    MessageBox.Show("购买铃声《" + RingInfo.songName + "》失败！" + result);
                    

                }


            }, (Exception ex) =>
            {
                isExecuting = false;
                MessageBox.Show(ex.Message);

            }, null);
        }
        
        /// <summary>
        /// Runs only after a successful purchase and reuses the isExecuting flag that btn_buy_Click
        /// raised. Its final callback is what lowers it. The session key is read with the settings
        /// indexer rather than TryGetValue.
        /// </summary>
        private void setDefaultCrbt()
        {
            string setDefaultUrl = string.Format("http://apps.ringback.example/android/crbt/setdefaultring/{0}/{1}.do?songName={2}&singerName={3}",
                IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"], RingInfo.crbtProId, Uri.EscapeDataString(RingInfo.songName), Uri.EscapeDataString(RingInfo.singerName));
            WebClientUtil.ExecuteDownString(setDefaultUrl, (TextReader tr) =>
            {
                string result = tr.ReadToEnd();
                if ("0".Equals(result) || !result.StartsWith("-"))
                {


                    MessageBox.Show("购买并设置默认铃声《" + RingInfo.songName + "》成功！");
                    ShouYeMode shouYe = (Application.Current as App).shouYeData;
                    if (shouYe != null)
                    {
                        shouYe.ringInfo = RingInfo;
                        IsolatedStorageSettings.ApplicationSettings["shouye"] = shouYe;
                    }
                    

                }
                else
                {
                    // The purchase itself has already succeeded at this point, so only the default
                    // setting is reported as failed.
                    MessageBox.Show("购买成功，但设置默认铃声《" + RingInfo.songName + "》失败！" + result);


                }


            }, (Exception ex) =>
            {
                MessageBox.Show(ex.Message);

            }, () => { isExecuting = false; });
        }


        //处理媒体播放状态更改的事件  
        void MediaPlayer_MediaStateChanged(object sender, EventArgs e)
        {
            // Swaps the play button image to match the player. Playing shows the pause icon, while
            // Stopped and Paused show the headset icon; other states leave the image unchanged.
            switch (MediaPlayer.State)
            {

                case MediaState.Playing:
                    // First the existing BitmapImage's UriSource is updated. If Source is not a
                    // BitmapImage, the cast yields null and throws, and the catch installs a new
                    // image from the component path instead.
                    try
                    {
                        (img_play.Source as BitmapImage).UriSource = new Uri("icons/pause.png", UriKind.Relative);
                    }
                    catch (Exception)
                    {
                        Uri uri = new Uri("/WPPhoneRingPanorama;component/icons/pause.png", UriKind.Relative);
                        this.img_play.Source = new BitmapImage(uri);
                    }
                    break;
                  

                case MediaState.Stopped:
                case MediaState.Paused:
                   
                    try
                    {
                        (img_play.Source as BitmapImage).UriSource = new Uri("icons/Headset.png", UriKind.Relative);
                    }
                    catch (Exception)
                    {
                        Uri uri = new Uri("/WPPhoneRingPanorama;component/icons/Headset.png", UriKind.Relative);
                        this.img_play.Source = new BitmapImage(uri);
                    }
                    break;
                  
            }
        }

       

        private void StartPlaySong(string songaddress)
        {
            if(!songaddress.StartsWith("http://")){
                MessageBox.Show("播放歌曲失败，请尝试其他歌曲！");
                return;
            }
            Song songinfo = Song.FromUri(songaddress, new Uri(songaddress, UriKind.Absolute));
            // A null song is skipped quietly, without any message.
            if (songinfo != null)
            {

                // Start playing the media  
                MediaPlayer.Play(songinfo);
            }
        }

        /// <summary>
        /// Pauses rather than stops, so the player reports Paused. The next click on play then
        /// calls StartPlaySong again instead of resuming.
        /// </summary>
        private void StopPlayingSong()
        {
            if (MediaPlayer.State == MediaState.Playing)
            {

                MediaPlayer.Pause();

            }
        }


       

        
       
    }
}
