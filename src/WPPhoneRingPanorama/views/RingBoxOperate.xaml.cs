/*
 * Shows one music box: its name, the rings inside it, a preview button per ring, and buttons to
 * delete the box or make it the default ring. The box comes from RingBoxInfo or App.ringInfo. Its
 * ring list is loaded once, from App.musicBoxRingDictionary or from the server through
 * WebClientUtil.ExecuteDownString, which takes a reader handler, an error handler and a final
 * handler. Delete and set-default send the stored session key to the server and treat a reply of
 * "0", or any reply not starting with "-", as success. Previews play through MediaPlayer, and
 * MediaStateChanged swaps the icon on the last pressed button.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using Microsoft.Xna.Framework.Media;
using System.Windows.Media.Animation;
using WPPhoneRingPanorama.ViewModels;
using System.Collections.Generic;
using WPPhoneRingPanorama.tools;
using Microsoft.Xna.Framework;
using System.Collections.ObjectModel;
using System.Json;
using System.Linq;
using System.Text;

namespace WPPhoneRingPanorama.views
{
    public partial class RingBoxOperate : PhoneApplicationPage
    {
        

        #region RingBoxOperate 构造函数
        // 构造函数
        public RingBoxOperate()
        {
            InitializeComponent();

            //less than one pixel, but also don't lag the UI
            dispatcherTimer = new DispatcherTimer();
            // 33 ms gives about 30 ticks per second; FrameworkDispatcher.Update must be pumped for
            // MediaPlayer to work in this kind of app, and any exception it throws is swallowed.
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(33.0);
            dispatcherTimer.Tick += (a, b) =>
            {
                try
                {
                    FrameworkDispatcher.Update();
                }
                catch { }
            };

            // Set the data context of the listbox control to the sample data
            this.DataContext = this;
            // Data loads on Loaded, which also fires when the user returns to this page;
            // load_MusicBoxData guards against loading twice.
            this.Loaded += new RoutedEventHandler(RingBoxOperate_Loaded);
        }
        #endregion

        #region DependencyProperty

        /// <summary>
        /// Registered as a dependency property so bindings through DataContext = this see changes;
        /// with null metadata its default is null.
        /// </summary>
        public static readonly DependencyProperty RingBoxInfoProperty = DependencyProperty.Register(
             "RingBoxInfo",
             typeof(RingInfoMode),
             typeof(RingBoxOperate),
             null
        );

        public RingInfoMode RingBoxInfo
        {
            get
            {
                return (RingInfoMode)GetValue(RingBoxInfoProperty);
            }
            set
            {
                SetValue(RingBoxInfoProperty, value);
            }
        }

        /// <summary>
        /// Stays null until the first load, and load_MusicBoxData uses null to mean "not loaded
        /// yet".
        /// </summary>
        public static readonly DependencyProperty musicBoxRingListProperty = DependencyProperty.Register(
             "musicBoxRingList",
             typeof(ObservableCollection<RingInfoMode>),
             typeof(RingBoxOperate),
             null
        );
        public ObservableCollection<RingInfoMode> musicBoxRingList
        {
            get
            {
                return (ObservableCollection<RingInfoMode>)GetValue(musicBoxRingListProperty);
            }
            set
            {
                SetValue(musicBoxRingListProperty, value);
            }
        }

        /// <summary>
        /// True while the server request is in flight; starts false and is cleared by the request's
        /// final handler.
        /// </summary>
        public static readonly DependencyProperty isMusicBoxRingListLoadingProperty = DependencyProperty.Register(
             "isMusicBoxRingListLoading",
             typeof(bool),
             typeof(RingBoxOperate),
             new PropertyMetadata(false)
        );

        public bool isMusicBoxRingListLoading
        {
            get
            {
                return (bool)GetValue(isMusicBoxRingListLoadingProperty);
            }
            set
            {
                SetValue(isMusicBoxRingListLoadingProperty, value);
            }
        }

        #endregion

        #region 生命周期相关操作
        private void RingBoxOperate_Loaded(object sender, RoutedEventArgs e)
        {
            if (RingBoxInfo == null)
            {//打开盒内铃音后返回时，仍操作本音乐盒
                // Once set, RingBoxInfo keeps the box even after App.ringInfo is overwritten with
                // a ring from the list, so returning here still shows the same box.
                RingBoxInfo = (App.Current as App).ringInfo;
            }
            lb_musicbox.Text = RingBoxInfo.songName;
            // When this box is the home page's current ring, set-default and delete are disabled.
            if ((App.Current as App).shouYeData != null && RingBoxInfo.crbtProId.Equals((App.Current as App).shouYeData.ringInfo.crbtProId))
            {
                btn_setdefault.IsEnabled = false;
                btn_del.IsEnabled = false;
            }
            load_MusicBoxData();
        }

        //加载musicbox数据
        private void load_MusicBoxData()
        {
            if (musicBoxRingList != null)
            {//防止重复调用。只加载一次
                return;
            }
            musicBoxRingList = new ObservableCollection<RingInfoMode>();
            // On a cache hit the stored rings are copied into the bound collection one by one.
            if ((App.Current as App).musicBoxRingDictionary != null && (App.Current as App).musicBoxRingDictionary.ContainsKey(RingBoxInfo.crbtProId))
            {
                List<RingInfoMode> m = (App.Current as App).musicBoxRingDictionary[RingBoxInfo.crbtProId];
                foreach (RingInfoMode info in m)
                {
                    musicBoxRingList.Add(info);
                }
            }
            else
            {
                isMusicBoxRingListLoading = true;
                // The session key is read with the indexer, so the key must exist in settings.
                string url = String.Format("http://apps.crbt-service.example/android/crbt/userringboxlist/{0}/{1}.do", IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"], RingBoxInfo.crbtProId);
                WebClientUtil.ExecuteDownString(url, treader =>
                {
                    // The reply must be a JSON array whose elements are rings or error objects. On
                    // the first error element a message is shown and the handler returns; rings
                    // added before it stay on screen, nothing is cached, and the next opening of
                    // the box asks the server again.
                    JsonArray m = (JsonArray)JsonValue.Load(treader);
                    foreach (JsonValue info in m)
                    {
                        if (!info.ContainsKey("errorcode"))
                        {
                            // Every ring built from this list gets the fixed last argument "6".
                            musicBoxRingList.Add(new RingInfoMode((string)info["crbtProId"], (string)info["songName"], (string)info["singerName"], (string)info["price"], (string)info["address"], (string)info["valiDate"], "6"));
                        }
                        else
                        {
                            MessageBox.Show("很抱歉,未能加载铃声盒数据！");
                            return;
                        }
                    }
                    //将数据进行缓存
                    (App.Current as App).musicBoxRingDictionary.Add(RingBoxInfo.crbtProId, musicBoxRingList.ToList());
                }, ex => { MessageBox.Show(ex.Message); }, () => { isMusicBoxRingListLoading = false; });
            }

        }


        /**  页面跳转相关 */
        private DispatcherTimer dispatcherTimer;

        // 进入页面时订阅事件
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The timer and the media event are active only while this page is shown.
            dispatcherTimer.Start();
            MediaPlayer.MediaStateChanged += new EventHandler<EventArgs>(MediaPlayer_MediaStateChanged);
            base.OnNavigatedTo(e);
        }

        // 在离开页面时取消订阅事件
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            dispatcherTimer.Stop();
            // Removing a new delegate works because delegates compare equal by target and method.
            MediaPlayer.MediaStateChanged -= new EventHandler<EventArgs>(MediaPlayer_MediaStateChanged);
            base.OnNavigatingFrom(e);
        }
        #endregion

        #region 界面上按钮属性的点击时间处理
        //点击item进入铃声盒单个铃声操作界面
        private void MusicBoxList_ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared.
            if (lbox_MusicBoxList.SelectedIndex < 0 || musicBoxRingList.Count == 0)
            {//没选东西不管
                return;
            }
            (App.Current as App).ringInfo = musicBoxRingList.ElementAt(lbox_MusicBoxList.SelectedIndex);
            //跳转
            StringBuilder sb = new StringBuilder("/views/RingtoneOperate.xaml?");
            // The chosen ring travels to the next page through App.ringInfo; the query carries
            // only pagetype=boxcrbtlib.
            sb.Append("pagetype=").Append("boxcrbtlib");
            NavigationService.Navigate(new Uri(sb.ToString(), UriKind.Relative));
        }
        //铃声盒单个铃声界面删除点击事件
        private void btn_del_Click(object sender, RoutedEventArgs e)
        {
            // Cancel aborts before any request is made.
            if (MessageBoxResult.Cancel == MessageBox.Show("您确定要删除音乐盒《" + RingBoxInfo.songName + "》吗？", "删除提醒：", MessageBoxButton.OKCancel))
            {
                return;
            }
            string sessionkey = "";
            string url = "";
            // Without a stored session key url stays empty, which the next check turns into an
            // error message.
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue("FIELD_USER_SESSION_KEY", out sessionkey))
            {
                url = String.Format("http://apps.crbt-service.example/android/crbt/delring/{0}/{1}.do", sessionkey, RingBoxInfo.crbtProId);
            }
            if ("".Equals(url))
            {
                MessageBox.Show("会话id失效！设置失败！");
                return;
            }
            WebClientUtil.ExecuteDownString(url, tr =>
            {
                string result = tr.ReadToEnd();
                // Example: "-1" counts as failure, while "0" or "12" count as success.
                if ("0".Equals(result) || !result.StartsWith("-"))
                {
                    // A non-null play_btn means this page started the playing preview, so only
                    // that playback is paused.
                    if (MediaPlayer.State == MediaState.Playing && play_btn != null)
                    {//正在播放， 切必须得是音乐盒播放的，而非首页播放的
                        StopPlayingSong();
                    }
                    MessageBox.Show("删除音乐盒《" + RingBoxInfo.songName + "》成功！");
                    RingBoxInfo.isNewer = false;
                    // The box is saved under "ringinfo" with isNewer cleared before going back to
                    // MainPage.
                    IsolatedStorageSettings.ApplicationSettings["ringinfo"] = RingBoxInfo;
                    NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
                    return;
                }
                MessageBox.Show("删除铃声《" + RingBoxInfo.songName + "》失败！" + result);
            }, ex => { MessageBox.Show(ex.Message); }, null);
        }
        //铃声盒单个铃声界面设置默认铃声
        private void btn_setdefault_Click(object sender, RoutedEventArgs e)
        {
            // Setting a default ring is refused while the home page uses random play mode.
            if ((App.Current as App).shouYeData != null && (App.Current as App).shouYeData.isSuiJiPlaymodeChecked)
            {
                MessageBox.Show("很抱歉，只有\"固定播放模式\"才能尝试设置默认铃声！\n请尝试在首页修改播放模式", "提示：", MessageBoxButton.OK);
                return;
            }
            string sessionkey = "";
            string url = "";
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue("FIELD_USER_SESSION_KEY", out sessionkey))
            {
                // Song and singer names are escaped because they go into the query string.
                url = String.Format("http://apps.crbt-service.example/android/crbt/setdefaultring/{0}/{1}.do?songName={2}&singerName={3}", sessionkey, RingBoxInfo.crbtProId, Uri.EscapeDataString(RingBoxInfo.songName), Uri.EscapeDataString(RingBoxInfo.singerName));
            }
            if ("".Equals(url))
            {
                MessageBox.Show("会话id失效！设置失败！");
                return;
            }
            WebClientUtil.ExecuteDownString(url, tr =>
            {
                string result = tr.ReadToEnd();
                if ("0".Equals(result) || !result.StartsWith("-"))
                {
                    MessageBox.Show("设置默认铃声《" + RingBoxInfo.songName + "》成功！");
                    var shouyemode = (App.Current as App).shouYeData;
                    if (shouyemode != null)
                    {
                        // The home data takes this box as its ring, hides its try-listen button
                        // and is saved under "shouye"; both buttons are then disabled, as in
                        // Loaded for the current ring.
                        shouyemode.ringInfo = RingBoxInfo;
                        shouyemode.isTryListenBtnShow = Visibility.Collapsed;
                        IsolatedStorageSettings.ApplicationSettings["shouye"] = shouyemode;
                    }
                    btn_setdefault.IsEnabled = false;
                    btn_del.IsEnabled = false;
                    return;
                }
                MessageBox.Show("设置默认铃声《" + RingBoxInfo.songName + "》失败！" + result);
            }, ex => { MessageBox.Show(ex.Message); }, null);
        }
        //铃声盒界面试听铃声按钮处理
        private Button play_btn = null;
        /// <summary>
        /// The button's Tag holds the ring address. Pressing the same button while playing pauses
        /// it, and pressing another button switches the song; the old button's icon is reset to the
        /// headset first.
        /// </summary>
        private void btn_crbt_try_listen_Click(object sender, RoutedEventArgs e)
        {
            Button newPlay_btn = sender as Button;
            string url = newPlay_btn.Tag.ToString();
            if (play_btn != null)
            {//改变老btn的样式
                (play_btn.Background as ImageBrush).ImageSource = new BitmapImage(new System.Uri("icons/Headset.png", UriKind.RelativeOrAbsolute));
            }
            if (play_btn != null && newPlay_btn.Equals(play_btn) && MediaPlayer.State == MediaState.Playing)
            {
                StopPlayingSong();
                return;
            }
            if (!url.StartsWith("http://"))
            {
                MessageBox.Show("播放歌曲失败，请尝试其他歌曲！");
                return;
            }
            StartPlaySong(url);
            // play_btn is updated after the play attempt, so MediaStateChanged then changes this
            // button's icon.
            play_btn = newPlay_btn;
        }

        //播放指定地址的歌曲，如果已经有歌曲在播放，那就是切歌了
        private void StartPlaySong(string songaddress)
        {
            // The address serves as both the song name and its absolute URI.
            Song song = Song.FromUri(songaddress, new System.Uri(songaddress, UriKind.Absolute));
            if (song != null)
            {
                MediaPlayer.Play(song);
            }
        }
        //暂停正在播放的歌曲
        private void StopPlayingSong()
        {
            // Pauses rather than stops.
            if (MediaPlayer.State == MediaState.Playing)
            {
                MediaPlayer.Pause();
            }
        }
        #endregion

        #region 耳机按钮动态变化处理
        /// <summary>
        /// Shows the pause icon while playing and the headset icon when paused or stopped, on the
        /// last pressed button only; nothing happens before any button has been pressed.
        /// </summary>
        private void MediaPlayer_MediaStateChanged(object sender, EventArgs e)
        {
            if (play_btn == null)
            {
                return;
            }
            switch (MediaPlayer.State)
            {
                case MediaState.Playing:
                    (play_btn.Background as ImageBrush).ImageSource = new BitmapImage(new System.Uri("icons/pause.png", UriKind.RelativeOrAbsolute));
                    break;
                case MediaState.Paused:
                case MediaState.Stopped:
                    (play_btn.Background as ImageBrush).ImageSource = new BitmapImage(new System.Uri("icons/Headset.png", UriKind.RelativeOrAbsolute));
                    break;
            }
        }

        #endregion
    }
}
