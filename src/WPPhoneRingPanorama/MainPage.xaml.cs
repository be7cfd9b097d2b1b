/*
 * Runs the app's main panorama page. On load it checks for a stored phone number and session key,
 * then fetches three data sets over HTTP: the home section (play mode and default ring), the
 * user's ring library and a recommended list. Each set has its own busy flag, exposed as a
 * dependency property and bound through DataContext set to the page. Results are cached on the App
 * object and restored in OnNavigatedTo, which also applies changes that other pages leave in
 * isolated storage under "shouye" and "ringinfo". A reload button appears on any failure and hides
 * only after all three loads report success through hide_Btn_Reload, while song previews go
 * through the XNA MediaPlayer, whose state events are subscribed only while the page is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using WPPhoneRingPanorama.ViewModels;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Media;
using WPPhoneRingPanorama.tools;
using System.Windows.Media.Imaging;
using System.Text;
using System.Json;
using Wazup.Helpers;

namespace WPPhoneRingPanorama
{
    /// <summary>
    /// 应用主页
    /// </summary>
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// The state-change delegate is created once and kept in a field, so the same instance is
        /// added in OnNavigatedTo and removed in OnNavigatingFrom.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            mediaStateChangedHandler = new EventHandler<EventArgs>(MediaPlayer_MediaStateChanged);
            // Setting DataContext to the page itself lets XAML bindings reach the dependency
            // properties declared below.
            this.DataContext = this;
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        /*
         * 依赖属性
         * */
        public static readonly DependencyProperty shouYeDataProperty = DependencyProperty.Register("shouYeData", typeof(ShouYeMode), typeof(MainPage), new PropertyMetadata(null));

        /// <summary>
        /// Bound home-section model. It stays null until loaded or restored, and loading_data
        /// treats null as "not loaded yet".
        /// </summary>
        public ShouYeMode shouYeData
        {
            get { return (ShouYeMode)GetValue(shouYeDataProperty); }
            set { this.SetValue(shouYeDataProperty, value); }
        }

        public static readonly DependencyProperty isShouYeDataLoadingProperty = DependencyProperty.Register("isShouYeDataLoading", typeof(Boolean), typeof(MainPage), new PropertyMetadata(false));

        /// <summary>
        /// True while a home-section request or a play-mode change is in flight.
        /// load_Default_crbt_info and set_crbt_play_mode also set and clear it.
        /// </summary>
        public Boolean isShouYeDataLoading
        {
            get { return (Boolean)GetValue(isShouYeDataLoadingProperty); }
            set { this.SetValue(isShouYeDataLoadingProperty, value); }
        }

        public static readonly DependencyProperty recommCrbtListProperty = DependencyProperty.Register("recommCrbtList", typeof(ObservableCollection<RingInfoMode>), typeof(MainPage), new PropertyMetadata(null));

        /// <summary>
        /// Recommended list bound to the list box. An empty server result is reset to null, so
        /// loading_data requests it again on the next pass.
        /// </summary>
        public ObservableCollection<RingInfoMode> recommCrbtList
        {
            get { return (ObservableCollection<RingInfoMode>)GetValue(recommCrbtListProperty); }
            set { this.SetValue(recommCrbtListProperty, value); }
        }

        public static readonly DependencyProperty isRecommCrbtListLoadingProperty = DependencyProperty.Register("isRecommCrbtListLoading", typeof(Boolean), typeof(MainPage), new PropertyMetadata(false));

        /// <summary>
        /// True while the recommended list request is running. The last callback of
        /// loading_RecommCrbtList clears it.
        /// </summary>
        public Boolean isRecommCrbtListLoading
        {
            get { return (Boolean)GetValue(isRecommCrbtListLoadingProperty); }
            set { this.SetValue(isRecommCrbtListLoadingProperty, value); }
        }

        public static readonly DependencyProperty myCrbtLibProperty = DependencyProperty.Register("myCrbtLib", typeof(ObservableCollection<RingInfoMode>), typeof(MainPage), new PropertyMetadata(null));

        /// <summary>
        /// The user's ring library. It is kept in step with App.userCrbtLib: inserts and removes in
        /// OnNavigatedTo are applied to both.
        /// </summary>
        public ObservableCollection<RingInfoMode> myCrbtLib
        {
            get { return (ObservableCollection<RingInfoMode>)GetValue(myCrbtLibProperty); }
            set { this.SetValue(myCrbtLibProperty, value); }
        }

        public static readonly DependencyProperty isMyCrbtLibLoadingProperty = DependencyProperty.Register("isMyCrbtLibLoading", typeof(Boolean), typeof(MainPage), new PropertyMetadata(false));

        /// <summary>
        /// True while the ring library request is running. loading_MyCrbtLib clears it in its error
        /// and last callbacks.
        /// </summary>
        public Boolean isMyCrbtLibLoading
        {
            get { return (Boolean)GetValue(isMyCrbtLibLoadingProperty); }
            set { this.SetValue(isMyCrbtLibLoadingProperty, value); }
        }

        /// <summary>
        /// Chooses among three start paths: no stored phone number leads to registration, a missing
        /// session key is fetched first, and otherwise data loads at once. btn_reload_Click also
        /// calls this to retry.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_PHONE_NUM"))
            {//本地存储用户没有录入手机号码，转向用户注册页面录入
                // registercount counts trips to the registration page. Arriving here a second time
                // still without a phone number ends the app through QuitException.Quit instead of
                // navigating again.
                if ((Application.Current as App).registercount > 0) { QuitException.Quit(); }//强行退出程序
                NavigationService.Navigate(new Uri("/views/UserRegister.xaml", UriKind.Relative));
                (Application.Current as App).registercount++;
            }
            else if (!IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_SESSION_KEY"))
            {//没有用户登陆sessionkey，重新获取
                // The flag is raised before the session-key request so the busy indicator covers
                // that wait too. loading_data only runs from the callback.
                isShouYeDataLoading = true;
                App.getSessionKey(() => { loading_data(); });
            }
            else { loading_data(); }
        }
        //引用数据填充页面
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Subscription is paired with the removal in OnNavigatingFrom, so play-button icons
            // are updated only while this page is shown.
            Microsoft.Xna.Framework.Media.MediaPlayer.MediaStateChanged += mediaStateChangedHandler;
            // App-level caches are copied in only when the page's own value is still null, so a
            // page instance that already holds data keeps it.
            if ((Application.Current as App).shouYeData != null && shouYeData == null)
            {
                shouYeData = (Application.Current as App).shouYeData;
                grid_shouye.Visibility = Visibility.Visible;
            }

            if ((Application.Current as App).userCrbtLib != null && myCrbtLib == null)
            {
                // App keeps a plain List, while the list box needs an ObservableCollection to
                // react to the Insert and Remove calls below, so items are copied one by one.
                myCrbtLib = new ObservableCollection<RingInfoMode>();
                ((Application.Current as App).userCrbtLib).ForEach(ring => { myCrbtLib.Add(ring); });
            }
            if ((Application.Current as App).recommCrbtList != null && recommCrbtList == null)
            {
                recommCrbtList = new ObservableCollection<RingInfoMode>();
                ((Application.Current as App).recommCrbtList).ForEach(ring => { recommCrbtList.Add(ring); });
            }

            //对于从更换和设置页面返回的请求，重新加载数据
            ShouYeMode shouye_data_newer;
            // "shouye" holds a model saved by another page. Only its ringInfo is taken, and the
            // key is removed afterwards so the change is applied once.
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue("shouye", out shouye_data_newer))
            {
                if (shouYeData != null)
                {
                    shouYeData.ringInfo = shouye_data_newer.ringInfo;
                    // The prefix test follows the model built in load_Default_crbt_info: for ids
                    // starting with "81009" the try-listen button is hidden.
                    if (shouYeData.ringInfo.crbtProId.StartsWith("81009"))
                    {//随机彩铃，隐藏试听按钮
                        btn_crbt_try_listen_shouye.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        btn_crbt_try_listen_shouye.Visibility = Visibility.Visible;
                    }
                    (Application.Current as App).shouYeData = shouYeData;
                }
                // Removed even when shouYeData is still null, so a pending home change is dropped
                // rather than applied later.
                IsolatedStorageSettings.ApplicationSettings.Remove("shouye");
            }
            RingInfoMode newsetringinfo;
            // "ringinfo" describes one library change left by another page. isNewer true puts the
            // ring at the front of both the page and App lists; false removes it from both,
            // matching by RingInfoMode.Equals.
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue("ringinfo", out newsetringinfo))
            {
                if (newsetringinfo.isNewer)
                {
                    // Both collections are created together so that the App list Insert on the
                    // next line has a list to work on.
                    if (myCrbtLib == null) { myCrbtLib = new ObservableCollection<RingInfoMode>(); (Application.Current as App).userCrbtLib = new List<RingInfoMode>(); }//彩铃库为空时购买的第一首
                    myCrbtLib.Insert(0, newsetringinfo); (Application.Current as App).userCrbtLib.Insert(0, newsetringinfo); }
                else { myCrbtLib.Remove(newsetringinfo); (Application.Current as App).userCrbtLib.Remove(newsetringinfo); }
                // Cleared after use so the same change is not applied on the next navigation back.
                IsolatedStorageSettings.ApplicationSettings.Remove("ringinfo");

            }

            base.OnNavigatedTo(e);
        }


        /// <summary>
        /// 加载数据
        /// </summary>
        private void loading_data()
        {
            // Each section is fetched only when it is missing. The library is also refetched when
            // it exists but is empty.
            init_txt_phoneNum();
            if (shouYeData == null) { isShouYeDataLoading = true; loading_ShouYeData(); }
            if (myCrbtLib == null || myCrbtLib.Count == 0) { isMyCrbtLibLoading = true; loading_MyCrbtLib(); }
            if (recommCrbtList == null) { isRecommCrbtListLoading = true; loading_RecommCrbtList(); }
        }

        /// <summary>
        /// 初始化用户信息
        /// </summary>
        private void init_txt_phoneNum()
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_PHONE_NUM"))
            {
                txt_phoneNum.Text = (string)IsolatedStorageSettings.ApplicationSettings["FIELD_USER_PHONE_NUM"];
            }
        }

        /// <summary>
        /// 通过http异步加载我的彩铃数据
        /// </summary>
        private void loading_MyCrbtLib(int times = 0)
        {
            // The session key goes into the path. The settings indexer needs the key to be
            // present, which MainPage_Loaded arranges before loading_data runs.
            String url = String.Format("http://apps.ringservice.example/android/crbt/userringlist/{0}/{1}.do?crbtProIds={2}", IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"], "0", "");
            isMyCrbtLibLoading = true;
            WebClientUtil.ExecuteDownString(url,
                (tr =>
                {
                    // The response is a JSON array. Any element that carries "errorcode" ends the
                    // loop.
                    JsonArray ja = (JsonArray)JsonValue.Load(tr);

                    if (myCrbtLib == null) { myCrbtLib = new ObservableCollection<RingInfoMode>(); }
                    foreach (JsonValue jo in ja)
                    {
                        if (!jo.ContainsKey("errorcode"))
                        {
                            // Ids starting with "81003" read "singerName" and "address". Other ids
                            // read "singer" and get an empty address, so only the former have a
                            // preview address, as the existing comment notes.
                            if (((string)jo["crbtProId"]).StartsWith("81003"))
                            {
                                myCrbtLib.Add(new RingInfoMode((string)jo["crbtProId"],
                                    (string)jo["songName"],
                                    (string)jo["singerName"],
                                    (string)jo["price"],
                                    (string)jo["address"],
                                    (string)jo["valiDate"], "7"));
                            }
                            else
                            {
                                myCrbtLib.Add(new RingInfoMode((string)jo["crbtProId"],
                                    (string)jo["songName"],
                                    (string)jo["singer"],//只有常规铃音有歌曲试听地址
                                   (string)jo["price"],
                                    "",
                                    (string)jo["valiDate"], "5"));
                            }
                        }
                        else
                        {
                            // Only error code "-1" is retried, while times is at most 2. Trace:
                            // calls with times 0, 1 and 2 each start one more attempt, and the
                            // attempt with times 3 shows the message. That is three retries in
                            // all.
                            if ("-1".Equals((string)jo["errorcode"]) && times <= 2)
                            {
                                times++; loading_MyCrbtLib(times);
                            }
                            else
                            {
                                show_Btn_Reload(); MessageBox.Show("加载彩铃库异常！" + "\n 稍后您可以尝试重新加载" + (string)jo["errorcode"] + (jo.ContainsKey("errormessage") ? (string)jo["errormessage"] : ""));
                            }
                            // Returning here skips hide_Btn_Reload, so the library never counts as
                            // loaded on an error path.
                            return;
                        }
                    }
                    // Records library success for the reload button's all-three check.
                    hide_Btn_Reload("usercrbtlib");
                    // A non-empty result is cached on App as a List copy. An empty one resets the
                    // property to null so the next load tries again.
                    if (myCrbtLib.Count > 0)
                    { (Application.Current as App).userCrbtLib = myCrbtLib.ToList(); }//存入全局变量缓存一下
                    else { myCrbtLib = null; }
                }),
                (e =>
                {
                    // On a transport error the reload button is shown and the busy flag is cleared
                    // here as well as in the last callback.
                    show_Btn_Reload();
                    MessageBox.Show("加载彩铃库异常！" + e.Message + "\n" + e.StackTrace);
                    isMyCrbtLibLoading = false;
                }),
                (() =>
                {
                    isMyCrbtLibLoading = false;
                })
            );
        }

        /// <summary>
        /// 通过http异步加载推荐彩铃数据
        /// </summary>
        private void loading_RecommCrbtList(int times = 0)
        {
            // A fixed URL with no session key, so this list does not depend on the session check
            // in MainPage_Loaded.
            String url = @"http://apps.ringservice.example/android/recommend/crbtringlist.do";
            isRecommCrbtListLoading = true;
            WebClientUtil.ExecuteDownString(url,
                (tr =>
                {
                    // Parsed like the library response: an element with "errorcode" stops the
                    // loop.
                    JsonArray ja = (JsonArray)JsonValue.Load(tr);
                    if (recommCrbtList == null) { recommCrbtList = new ObservableCollection<RingInfoMode>(); }
                    foreach (JsonValue jo in ja)
                    {
                        if (!jo.ContainsKey("errorcode"))
                        {
                            recommCrbtList.Add(new RingInfoMode((string)jo["crbtProId"],
                             (string)jo["songName"],
                             (string)jo["singerName"],
                             (string)jo["price"],
                             (string)jo["address"],
                             (string)jo["valiDate"], "1"));
                        }
                        else
                        {
                            // Any error code gets exactly one retry. With times 0 it retries with
                            // 1; with times 1 it shows the message.
                            if (times < 1)
                            {
                                times++; loading_RecommCrbtList(times);
                            }
                            else
                            {
                                show_Btn_Reload();
                                MessageBox.Show("加载推荐彩铃数据异常!" + "\n 稍后您可以尝试重新加载" + (string)jo["errorcode"] + (jo.ContainsKey("errormessage") ? (string)jo["errormessage"] : ""));
                            }
                            return;
                        }
                    }
                    // Marks the recommended list as loaded for the reload-button check.
                    hide_Btn_Reload("recomcrbt");
                    if (recommCrbtList.Count > 0)
                    { (Application.Current as App).recommCrbtList = recommCrbtList.ToList(); }//存入全局变量缓存一下
                    else { recommCrbtList = null; }
                }),
                (e =>
                {
                    show_Btn_Reload();
                    MessageBox.Show("加载推荐彩铃数据异常！" + e.Message + "\n" + e.StackTrace);
                    isRecommCrbtListLoading = false;

                }),
                (() =>
                {
                    // Last callback clears the busy flag whichever way the request ended.
                    isRecommCrbtListLoading = false;
                })
                );
        }

        /// <summary>
        /// 异步加载首页数据（当前情景模式、默认彩铃等）
        /// </summary>
        private void loading_ShouYeData(int times = 0)
        {
            // Queries the current play mode for this session.
            String url = String.Format("http://apps.ringservice.example/android/crbt/queryplaymode/{0}.do", IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"]);
            // Appends the current millisecond (0–999) as the "t" query value, so the URL varies
            // between calls.
            url = url + "?t=" + DateTime.Now.Millisecond.ToString();
            isShouYeDataLoading = true;
            // Play-mode radios and the listen button stay disabled until a home model is in place.
            // Both success branches below turn them back on.
            rad_guding_paly.IsEnabled = false;
            rad_suiji_play.IsEnabled = false;
            btn_crbt_try_listen_shouye.IsEnabled = false;
            WebClientUtil.ExecuteDownString(url,
                (tr =>
                {
                    JsonValue jv = JsonValue.Load(tr);
                    // A "playMode" field marks success. Its absence is treated as an error reply
                    // carrying "errorcode".
                    if (jv.ContainsKey("playMode"))
                    {
                        // The existing comment marks "1" as the default-ring mode. In that case
                        // the ring details come from a second request, and the callback finishes
                        // the UI update.
                        if ("1".Equals(((string)jv["playMode"])))//默认彩铃播放模式 触发加载默认彩铃数据
                        {
                            load_Default_crbt_info(times: 0, loaddataCompleted: (sym =>
                            {
                                // When the server gives no song name, the same crbtProId is looked
                                // up in the loaded library. If the library is empty, a fixed
                                // message is used as the name. If the library has items but none
                                // match, the name stays empty.
                                if (sym.ringInfo.songName == null || "".Equals(sym.ringInfo.songName))//没有找到歌曲名称
                                {
                                    string crbtProId = sym.ringInfo.crbtProId;
                                    if (myCrbtLib != null && myCrbtLib.Count > 0)
                                    {
                                        foreach (RingInfoMode ring in myCrbtLib)
                                        {
                                            if (crbtProId.Equals(ring.crbtProId))
                                            {
                                                sym.ringInfo = ring;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {//没有找到歌曲名称
                                        sym.ringInfo.songName = "对不起，未找到歌曲名称！";
                                    }
                                }
                                shouYeData = sym;
                                (Application.Current as App).shouYeData = shouYeData;
                                grid_shouye.Visibility = Visibility.Visible;
                                hide_Btn_Reload("shouye");
                                isShouYeDataLoading = false;
                                rad_guding_paly.IsEnabled = true;
                                rad_suiji_play.IsEnabled = true;
                                btn_crbt_try_listen_shouye.IsEnabled = true;
                            }));
                        }
                        else//随机彩铃播放模式
                        {
                            // Random mode needs no second request: the model gets an empty
                            // RingInfoMode, the random radio checked and the listen button hidden.
                            ShouYeMode sym_r = new ShouYeMode();
                            sym_r.isGuDingPlaymodeChecked = false;
                            sym_r.isSuiJiPlaymodeChecked = true;
                            sym_r.isTryListenBtnShow = Visibility.Collapsed;
                            sym_r.ringInfo = new RingInfoMode();
                            shouYeData = sym_r;
                            (Application.Current as App).shouYeData = shouYeData;
                            grid_shouye.Visibility = Visibility.Visible;
                            hide_Btn_Reload("shouye");
                            isShouYeDataLoading = false;
                            rad_guding_paly.IsEnabled = true;
                            rad_suiji_play.IsEnabled = true;
                            btn_crbt_try_listen_shouye.IsEnabled = true;
                        }
                    }
                    else
                    {
                        // Gives up only when times exceeds 3 and the code is not "-1". Attempts
                        // with times 0 to 3 always retry, and code "-1" always leads to another
                        // attempt.
                        if (times > 3 && !"-1".Equals((string)jv["errorcode"]))
                        {
                            show_Btn_Reload();
                            MessageBox.Show("应用程序加载数据异常，请稍后再试试，" + "errormessage:" + (string)jv["errormessage"] + " errorcode:" + (string)jv["errorcode"]);
                            shouYeData = null;
                            isShouYeDataLoading = false;
                            return;
                        }
                        // Each retry first obtains a new session key, and then calls itself with
                        // the count raised by one.
                        App.getSessionKey(() => { times++; loading_ShouYeData(times); });

                    }
                }),
                (e =>
                {
                    // Transport failure: clears the flag and shows reload. The controls disabled
                    // above are not re-enabled on this path.
                    isShouYeDataLoading = false;
                    show_Btn_Reload();
                    MessageBox.Show("加载首页数据异常！" + "\n" + " 您可以尝试重新加载" + e.Message + "\n" + e.StackTrace);
                }),
                (() =>
                {
                })
            );
        }

        /// <summary>
        /// 首页加载默认彩铃信息
        /// </summary>
        /// <param name="loaddataCompleted">数据加载完成后调用</param>
        /// <param name="times">调用次数</param>
        private void load_Default_crbt_info(Action<ShouYeMode> loaddataCompleted = null, int times = 0)
        {
            // Fetches the default ring and hands a finished ShouYeMode to loaddataCompleted. The
            // callback runs on success or final failure, never on a transport error.
            isShouYeDataLoading = true;
            String url = String.Format("http://apps.ringservice.example/android/crbt/getdefaultring/{0}.do", IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"]);
            WebClientUtil.ExecuteDownString(url,
                (tr =>
                {
                    JsonValue jo = JsonValue.Load(tr);
                    ShouYeMode sym = new ShouYeMode();
                    if (!jo.ContainsKey("errorcode"))
                    {
                        // A successful reply always means fixed mode, so the fixed radio is marked
                        // checked.
                        sym.isGuDingPlaymodeChecked = true;
                        sym.isSuiJiPlaymodeChecked = false;
                        sym.ringInfo = new RingInfoMode((string)jo["crbtProId"], (string)jo["songName"], (string)jo["singerName"],
                            (string)jo["price"], jo.ContainsKey("address") ? (string)jo["address"] : "", (string)jo["valiDate"], "7");
                        // Random-ring ids with prefix "81009" hide the preview button, as in
                        // OnNavigatedTo.
                        if (sym.ringInfo.crbtProId.StartsWith("81009"))
                        {//随机彩铃，隐藏试听按钮
                            sym.isTryListenBtnShow = Visibility.Collapsed;
                        }
                        else
                        {
                            sym.isTryListenBtnShow = Visibility.Visible;
                        }
                        if (loaddataCompleted != null)
                        {//加载完毕执行
                            loaddataCompleted(sym);
                        }
                    }
                    else
                    {
                        // Same give-up rule as loading_ShouYeData. On final failure a placeholder
                        // model with an empty crbtProId and a hidden listen button still goes to
                        // the callback, so the caller can finish its UI update.
                        if (times > 3 && !"-1".Equals((string)jo["errorcode"]))
                        {
                            sym.isGuDingPlaymodeChecked = true;
                            sym.isSuiJiPlaymodeChecked = false;
                            sym.ringInfo = new RingInfoMode() { songName = "获取默认彩铃失败！", crbtProId = "" };
                            sym.isTryListenBtnShow = Visibility.Collapsed;
                            if (loaddataCompleted != null)
                            {
                                loaddataCompleted(sym);
                            }
                            MessageBox.Show("加载默认彩铃数据异常！" + (string)jo["errorcode"] + (jo.ContainsKey("errormessage") ? (string)jo["errormessage"] : ""));
                            return;
                        }
                        else
                        {
                            // Renews the session key and retries, passing the same callback along.
                            App.getSessionKey(() => { times++; load_Default_crbt_info(loaddataCompleted, times); });
                        }
                    }
                }),
                (e =>
                {
                    // The callback is not called here, so a caller waiting on it does not run.
                    show_Btn_Reload();
                    MessageBox.Show("加载默认彩铃数据异常！" + e.Message + "\n" + e.StackTrace);
                }),
                (() =>
                {
                    // Clears the busy flag in the last callback. Callers also clear it inside
                    // loaddataCompleted.
                    isShouYeDataLoading = false;
                })
                );
        }
        /*
         * 彩铃列表和推荐铃声列表  选择事件
         * */
        //[自建彩铃库]选择一项彩铃，下载或收听
        private void CrbtLib_ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against index -1, which comes from the reset at the end of this handler
            // raising SelectionChanged again.
            if (lbox_ringLib.SelectedIndex < 0 || myCrbtLib.Count == 0)
            {
                return;
            }

            (Application.Current as App).ringInfo = myCrbtLib.ElementAt<RingInfoMode>(lbox_ringLib.SelectedIndex);
            // Ids starting with "81003" open RingtoneOperate with pagetype=crbtlib. All other ids
            // open RingBoxOperate.
            if ((Application.Current as App).ringInfo.crbtProId.StartsWith("81003"))
            {//如果选中的是常规彩铃跳转到铃音操作页面
                StringBuilder nexturl = new StringBuilder("/views/RingtoneOperate.xaml?");
                nexturl.Append("pagetype=").Append("crbtlib");
                NavigationService.Navigate(new Uri(nexturl.ToString(), UriKind.Relative));

            }
            else
            {
                NavigationService.Navigate(new Uri("/views/RingBoxOperate.xaml", UriKind.Relative));
            }
            // Clearing the selection lets the same item be tapped again. The resulting event is
            // stopped by the guard above.
            lbox_ringLib.SelectedIndex = -1;
        }

        //[推荐铃库]选择一项彩铃，下载或收听
        private void RecommCrbt_ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guard as the library handler, against the -1 reset further down.
            if (lbox_recommRingList.SelectedIndex < 0 || recommCrbtList.Count == 0)
            {
                return;
            }
            (Application.Current as App).ringInfo = recommCrbtList.ElementAt<RingInfoMode>(lbox_recommRingList.SelectedIndex);
            // Recommended items always open RingtoneOperate, with pagetype=recomcrbtlist.
            StringBuilder nexturl = new StringBuilder("/views/RingtoneOperate.xaml?");
            nexturl.Append("pagetype=").Append("recomcrbtlist");
            NavigationService.Navigate(new Uri(nexturl.ToString(), UriKind.Relative));
            lbox_recommRingList.SelectedIndex = -1;
        }

        //完成彩铃播放事件监听
        void MediaPlayer_MediaStateChanged(object sender, EventArgs e)
        {
            // play_btn is null until a preview has been started, so there is no icon to update.
            if (play_btn == null)
            {
                return;
            }
            // Playing shows the pause icon, and Stopped or Paused go back to the headset icon. The
            // Background is cast as an ImageBrush.
            switch (MediaPlayer.State)
            {
                case MediaState.Playing:
                    (play_btn.Background as ImageBrush).ImageSource = new BitmapImage(new Uri("icons/pause.png", UriKind.RelativeOrAbsolute));
                    break;
                case MediaState.Stopped:
                    (play_btn.Background as ImageBrush).ImageSource = new BitmapImage(new Uri("icons/Headset.png", UriKind.RelativeOrAbsolute));
                    break;
                case MediaState.Paused:
                    // Only the Paused case swallows exceptions from the icon update.
                    try { (play_btn.Background as ImageBrush).ImageSource = new BitmapImage(new Uri("icons/Headset.png", UriKind.RelativeOrAbsolute)); }
                    catch (Exception) { }
                    break;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search. It returns the first descendant of type T whose Name
        /// equals childName, or null if none matches.
        /// </summary>
        public T FindFirstVisualChild<T>(DependencyObject obj, String childName)
    where T : DependencyObject
        {
            // 搜索当前VisualTree下面的全部子节点
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                // A node that does not match is searched into before its next sibling is checked.
                var child = VisualTreeHelper.GetChild(obj, i);

                //找到了返回
                if (child != null && child is T && ((T)child).GetValue(NameProperty).ToString() == childName)
                    return (T)child;

                //递归循环查找
                var childItem = FindFirstVisualChild<T>(child, childName);

                if (childItem != null)
                    return childItem;
            }
            // Reached only after every child subtree has been searched without a match.
            return null;
        }

        /// <summary>
        /// Opens the help page.
        /// </summary>
        private void hlbtn_function_explain_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/views/Help.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Opens the about page.
        /// </summary>
        private void hlbtn_right_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/views/About.xaml", UriKind.Relative));

        }



        /// <summary>
        /// Holds the keys "shouye", "usercrbtlib" and "recomcrbt" for sections that succeeded since
        /// the reload button was last hidden.
        /// </summary>
        private Dictionary<String, Boolean> request_hide_Btn_Reload = new Dictionary<string, bool>();

        /// <summary>
        /// Disables the button against repeat taps, then reruns the whole load. loading_data
        /// fetches only the sections still missing.
        /// </summary>
        private void btn_reload_Click(object sender, RoutedEventArgs e)
        {
            Button btn_reload = sender as Button;
            // show_Btn_Reload enables the button again if a retried section fails.
            btn_reload.IsEnabled = false;
            MainPage_Loaded(sender, e);
        }

        /// <summary>
        /// The button reference is captured from its own Loaded event. show_Btn_Reload and
        /// hide_Btn_Reload use this field, so this event must have run first.
        /// </summary>
        private void btn_reload_Loaded(object sender, RoutedEventArgs e)
        {
            btn_reload = sender as Button;
        }

        /// <summary>
        /// Any single section failure makes reload available.
        /// </summary>
        private void show_Btn_Reload()
        {
            btn_reload.Visibility = Visibility.Visible;
            btn_reload.IsEnabled = true;
        }

        /// <summary>
        /// The button hides only once all three keys are present, and the set is then cleared so a
        /// later cycle needs all three again. Example: "shouye" and "usercrbtlib" succeed but
        /// "recomcrbt" fails, so the button stays visible.
        /// </summary>
        private void hide_Btn_Reload(String key)
        {
            if (!request_hide_Btn_Reload.ContainsKey(key))
            {
                request_hide_Btn_Reload.Add(key, true);
            }
            if (request_hide_Btn_Reload.ContainsKey("shouye")
                && request_hide_Btn_Reload.ContainsKey("usercrbtlib") && request_hide_Btn_Reload.ContainsKey("recomcrbt"))
            {
                btn_reload.Visibility = Visibility.Collapsed;
                btn_reload.IsEnabled = false;
                request_hide_Btn_Reload.Clear();
            }
        }
        /// <summary>
        /// Set once in the constructor. The same instance is added and removed on navigation.
        /// </summary>
        private EventHandler<EventArgs> mediaStateChangedHandler;
        /// <summary>
        /// Captured in btn_reload_Loaded and used by the show and hide helpers.
        /// </summary>
        private Button btn_reload;
        /// <summary>
        /// The listen button whose preview was started last. MediaPlayer_MediaStateChanged updates
        /// its icon.
        /// </summary>
        private Button play_btn;

        /// <summary>
        /// Each listen button's Tag holds the song address. Tapping the button that is now playing
        /// pauses playback. Any other tap, or a tap while nothing is playing, starts its address.
        /// </summary>
        private void btn_crbt_try_listen_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            String songaddress = btn.Tag.ToString();
            if (play_btn != null)
            { (play_btn.Background as ImageBrush).ImageSource = new BitmapImage(new Uri("icons/Headset.png", UriKind.RelativeOrAbsolute)); }
            if (play_btn != null && btn.Equals(play_btn) && Microsoft.Xna.Framework.Media.MediaPlayer.State == MediaState.Playing)
            {//停止播放
                StopPlayingSong();
            }
            else
            {//新的歌曲才播放
                if (!songaddress.StartsWith("http://"))
                {
                    MessageBox.Show("播放歌曲失败，请尝试其他歌曲！");
                    return;
                }
                StartPlaySong(songaddress);
                // Remembered only after StartPlaySong returns, whether or not playback actually
                // began.
                play_btn = btn;
            }
        }

        /// <summary>
        /// The sender is matched to a radio by Name. The user is asked to confirm only when the
        /// model does not already mark that mode checked.
        /// </summary>
        private void rad_play_type_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton cur_rad = sender as RadioButton;
            if (rad_guding_paly.Name.Equals(cur_rad.Name))
            {//选中的是固定播放模式
                if (!shouYeData.isGuDingPlaymodeChecked)
                {
                    MessageBoxResult ret = MessageBox.Show("确定修改为 固定播放 模式吗？", "播放模式修改提示", MessageBoxButton.OKCancel);//固定播放 模式提示框
                    if (MessageBoxResult.Cancel.Equals(ret))
                    {
                        // Reverting fires Checked on the random radio. When the model marks random
                        // as checked, no second prompt follows.
                        rad_guding_paly.IsChecked = false;
                        rad_suiji_play.IsChecked = true;
                        return;
                    }
                    else { set_crbt_play_mode(true); }
                }
            }
            else
            {//选中的是随机播放模式
                if (!shouYeData.isSuiJiPlaymodeChecked)
                {
                    MessageBoxResult ret = MessageBox.Show("确定修改为 随机播放 模式吗？", "播放模式修改提示", MessageBoxButton.OKCancel);//随机播放 模式提示框
                    if (MessageBoxResult.Cancel.Equals(ret))
                    {
                        // Mirror of the revert above, putting the fixed radio back.
                        rad_guding_paly.IsChecked = true;
                        rad_suiji_play.IsChecked = false;
                        return;
                    }
                    else { set_crbt_play_mode(false); }

                }
            }
        }

        /// <summary>
        /// Sends "1" for fixed and "2" for random in the path. A reply with result "1" counts as
        /// success.
        /// </summary>
        private void set_crbt_play_mode(bool is_guding_play)
        {
            isShouYeDataLoading = true;
            // probar_shouye shows a wait text while the change is sent.
            probar_shouye.Text = "正在处理，请稍等......";
            String url = String.Format("http://apps.ringservice.example/android/crbt/setplaymode/{0}/{1}.do", IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"], is_guding_play ? "1" : "2");
            WebClientUtil.ExecuteDownString(url,
                (tr =>
                {
                    JsonValue jv = JsonValue.Load(tr);
                    if (jv.ContainsKey("result") && "1".Equals((string)jv["result"]))
                    {
                        //更换默认彩铃
                        if (is_guding_play)
                        {
                            // Fixed mode reloads the default ring so the home section shows the
                            // ring now in use.
                            load_Default_crbt_info(sym =>
                            {
                                shouYeData = sym;
                                (Application.Current as App).shouYeData = shouYeData;
                                isShouYeDataLoading = false;
                            });
                        }
                        else//更换为[自设铃音-随机彩铃]
                        {
                            // Random mode needs no request: the local model is rebuilt the same
                            // way as in loading_ShouYeData.
                            ShouYeMode sym_r = new ShouYeMode();
                            sym_r.ringInfo = new RingInfoMode();
                            sym_r.isTryListenBtnShow = Visibility.Collapsed;
                            sym_r.isGuDingPlaymodeChecked = false;
                            sym_r.isSuiJiPlaymodeChecked = true;
                            shouYeData = sym_r;
                            (Application.Current as App).shouYeData = shouYeData;
                        }
                    }
                    else
                    {
                        MessageBox.Show("修改彩铃播放模式异常！" + (jv.ContainsKey("errorcode") ? (string)jv["errorcode"] : ""));
                        // On a refused change the radios are reset to the other mode, which fires
                        // their Checked handler again.
                        rad_guding_paly.IsChecked = !is_guding_play;
                        rad_suiji_play.IsChecked = is_guding_play;
                    }
                }),
                (e =>
                {
                    MessageBox.Show("修改彩铃播放模式异常！" + e.Message + "\n" + e.StackTrace);
                    rad_guding_paly.IsChecked = !is_guding_play;
                    rad_suiji_play.IsChecked = is_guding_play;
                }),
                (() =>
                {
                    // Clears the busy flag in the last callback. The fixed branch also clears it
                    // when its ring arrives.
                    isShouYeDataLoading = false;
                })
                );
        }

        /// <summary>
        /// Writes each byte as "%" and then uppercase hex, with no zero padding. {0x41, 0x0A} gives
        /// "%41%A".
        /// </summary>
        private static string convertByteArrayToString(byte[] bytearray)
        {
            StringBuilder sbretstr = new StringBuilder();
            foreach (byte b in bytearray)
            {
                sbretstr.Append(String.Format("%{0:X}", b));
            }
            return sbretstr.ToString();
        }

        /// <summary>
        /// A Song is built only while a network is available, with the address used as its name.
        /// When building fails, or there is no network, s stays null and nothing plays.
        /// </summary>
        private void StartPlaySong(String songaddress)
        {
            Song s = null;
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    Uri uri = new Uri(songaddress, UriKind.RelativeOrAbsolute);
                    s = Song.FromUri(songaddress, uri);
                }
            }
            catch (Exception ex)
            {
                // Any exception from creating the song is shown in a message rather than thrown
                // on.
                MessageBox.Show("播放异常：" + songaddress + " ex:" + ex.Message + "\n" + ex.StackTrace + "\n" + ex.GetBaseException().Message + "\n" + ex.GetBaseException().StackTrace);
            }
            if (s != null) { MediaPlayer.Play(s); }
        }

        /// <summary>
        /// Pauses instead of stopping. The state handler shows the headset icon for Paused as well.
        /// </summary>
        private void StopPlayingSong()
        {
            if (Microsoft.Xna.Framework.Media.MediaPlayer.State == MediaState.Playing)
            {
                Microsoft.Xna.Framework.Media.MediaPlayer.Pause();
            }
        }

        /// <summary>
        /// Leaving the page removes the media subscription and stores "MainPage" under "FromPage"
        /// in application settings.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            MediaPlayer.MediaStateChanged -= mediaStateChangedHandler;
            IsolatedStorageSettings.ApplicationSettings["FromPage"] = "MainPage";
            base.OnNavigatingFrom(e);
        }
    }
}
