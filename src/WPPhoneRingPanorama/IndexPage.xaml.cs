/*
 * Decides where the user goes next each time the page is shown, using values in
 * IsolatedStorageSettings: a registered phone number, a service flag ("1" or "0"), a session key,
 * an expiry stamp and a FromPage marker. OnNavigatedTo checks the network and the expiry stamp,
 * then branches on FromPage. enterInto sends a registered user to MainPage when the service is
 * open, fetches a session key when none is stored, or otherwise shows the open-service offer.
 * OnNavigatedFrom always records FromPage as "IndexPage" and hides the buttons, so the next visit
 * starts hidden and follows the IndexPage branch.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Documents;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using WPPhoneRingPanorama.tools;

namespace WPPhoneRingPanorama
{
    public partial class IndexPage : PhoneApplicationPage
    {
        public IndexPage()
        {
            InitializeComponent();
        }

        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            // Only whether the phone number key is present decides the target; its value is not
            // checked here.
            if (!IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_PHONE_NUM"))
            {
                this.txt_message.Text = "正跳转到注册页，请稍等......";
                NavigationService.Navigate(new Uri("/views/UserRegister.xaml", UriKind.Relative));
            }
            else
            {
                this.txt_message.Text = "正跳转到主页，请稍等......";
                NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Normal back navigation happens when offline, when the service flag is absent, or
            // when it holds the string "0"; Equals on "0" is true only if the stored object is
            // that string. Only a user with an opened service is asked to confirm exit.
            if (!NetworkInterface.GetIsNetworkAvailable() || !IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_IS_OPEN_CRBT") || "0".Equals(IsolatedStorageSettings.ApplicationSettings["FIELD_USER_IS_OPEN_CRBT"]))
            {
                base.OnBackKeyPress(e);
                return;
            }
            MessageBoxResult result = MessageBox.Show("确定要退出手机铃声吗？","提示：",MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.Cancel)
            {
                // Cancelling stops the back navigation and reruns enterInto, which with the flag
                // set to "1" navigates to MainPage.
                e.Cancel = true;
                enterInto();
            }
            base.OnBackKeyPress(e);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Offline visits stop with only this message; no button becomes visible because
            // OnNavigatedFrom collapsed them all.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                txt_message.Text = "您的网络不可用，请启用网络后再试！";
                return;
            }

            ////判断现在使用时间点，超过规定时间需要重新进行手机号注册
            if (IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_TEST_PHONE_VALIDDATE"))
            {
                //如果不在有效期内，请重新注册
                String fd = (String)IsolatedStorageSettings.ApplicationSettings["FIELD_TEST_PHONE_VALIDDATE"];
                // The stamp is read as fixed-width digits yyyyMMddHHmmss: characters 0-3 year, 4-5
                // month, 6-7 day, 8-9 hour, 10-11 minute, 12-13 second; a shorter or non-numeric
                // value makes Substring or int.Parse throw.
                int year = int.Parse(fd.Substring(0, 4));
                int month = int.Parse(fd.Substring(4, 2));
                int day = int.Parse(fd.Substring(6, 2));
                int hour = int.Parse(fd.Substring(8, 2));
                int minute = int.Parse(fd.Substring(10, 2));
                int second = int.Parse(fd.Substring(12, 2));

                DateTime d1 = DateTime.Now;
                DateTime d2 = new DateTime(year, month, day, hour, minute, second);
                // A positive CompareTo means the current local time is later than the stamp, so
                // registration has expired; an exactly equal time still counts as valid.
                if (d1.CompareTo(d2) > 0)
                {
                    this.txt_message.Text = "正跳转到注册页，请稍等......";
                    NavigationService.Navigate(new Uri("/views/UserRegister.xaml", UriKind.Relative));
                    //由于时间太久失效，清除之前缓存，需要重新注册，获取新的彩铃数据
                    IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_USER_PHONE_NUM");
                    IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_USER_IS_OPEN_CRBT");
                    IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_USER_SESSION_KEY");
                    IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_TEST_PHONE_VALIDDATE");
                    (App.Current as App).recommCrbtList = null;
                    (App.Current as App).shouYeData = null;
                    (App.Current as App).userCrbtLib = null;
                    // Returning skips the FromPage routing below, which would otherwise run
                    // against the settings just cleared.
                    return;
                }
            }


            // An unrecognised FromPage value matches no branch, leaving the message empty and
            // every button hidden.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("FromPage"))
            {
                if ("UserRegister".Equals(IsolatedStorageSettings.ApplicationSettings["FromPage"])) {
                    enterInto();
                }
                else if ("IndexPage".Equals(IsolatedStorageSettings.ApplicationSettings["FromPage"]))
                {
                    // enterInto only shows btn_OK when no number is stored, so this branch also
                    // sends that user straight to registration.
                    enterInto();
                    if (!IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_PHONE_NUM"))
                    {
                        this.txt_message.Text = "正跳转到注册页，请稍等......";
                        NavigationService.Navigate(new Uri("/views/UserRegister.xaml", UriKind.Relative));
                    }
                }
                else if ("MainPage".Equals(IsolatedStorageSettings.ApplicationSettings["FromPage"]))
                {
                    // Arriving from MainPage does not auto-route; the user picks between
                    // continuing and resetting the number.
                    this.btn_OK.Visibility = Visibility.Visible;
                    this.btn_reset.Visibility = Visibility.Visible;
                }
            }
            else
            {//第一次使用
                // Without FromPage the page has never been left before, so a stored number only
                // gets the OK button rather than automatic routing.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_PHONE_NUM"))
                {
                    this.txt_message.Text = "正跳转到注册页，请稍等......";
                    NavigationService.Navigate(new Uri("/views/UserRegister.xaml", UriKind.Relative));
                }
                else {
                    this.btn_OK.Visibility = Visibility.Visible;
                }
            }
        }

        private void enterInto() {

            if (IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_PHONE_NUM"))
            {
                // Only the exact string "1" counts as open; any other value, including "0", falls
                // through to the session-key check.
                if ("1".Equals(IsolatedStorageSettings.ApplicationSettings["FIELD_USER_IS_OPEN_CRBT"]))
                {
                    this.txt_message.Text = "正跳转到主页，请稍等......";
                    NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
                }
                else {
                    if (!IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_SESSION_KEY"))
                    {
                        txt_message.Text = "正在检查您的彩铃服务状态，请稍等...";
                        // Passing enterInto as the callback means the same routing runs again,
                        // with whatever key is then stored, once App.getSessionKey invokes it.
                        App.getSessionKey(enterInto);
                    }
                    else {
                        // Plain Text is cleared and Inlines emptied before building the message: a
                        // larger heading run, two line breaks, then the explanatory paragraph.
                        this.txt_message.Text = "";
                        txt_message.Inlines.Clear();
                        Run run = new Run();
                        run.Text = "暂未开通彩铃服务";
                        run.FontSize = 30;
                        txt_message.Inlines.Add(run);
                        txt_message.Inlines.Add(new LineBreak());
                        txt_message.Inlines.Add(new LineBreak());
                        Run run1 = new Run();
                        run1.Text = "       开通彩铃服务，可以订购您喜欢的音乐彩铃，为拨打您电话的用户在等待过程中享受您喜欢的音乐，而不再是单调的\"嘟…嘟…\"提示音。                ";
                        txt_message.Inlines.Add(run1);
                        this.btn_openCrbt.Visibility = Visibility.Visible;
                    }
                }
            }
            else {
                this.btn_OK.Visibility = Visibility.Visible;
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (IsolatedStorageSettings.ApplicationSettings.Contains("FromPage"))
            {
                IsolatedStorageSettings.ApplicationSettings["FromPage"] = "IndexPage";
            }
            else {
                IsolatedStorageSettings.ApplicationSettings.Add("FromPage", "IndexPage");
            }

            // Saving writes the FromPage marker to storage now instead of leaving it only in
            // memory.
            IsolatedStorageSettings.ApplicationSettings.Save();
            // Clearing here means each OnNavigatedTo starts from an empty message and collapsed
            // buttons and reveals only what its branch chooses.
            this.txt_message.Text = "";
            this.txt_message.Inlines.Clear();
            this.btn_OK.Visibility = Visibility.Collapsed;
            this.btn_openCrbt.Visibility = Visibility.Collapsed;
            this.btn_reset.Visibility = Visibility.Collapsed;
        }


        private void btn_openCrbt_Click(object sender, RoutedEventArgs e)
        {
            openCrbt();
        }

        private void openCrbt()
        {
            // A fixed key is used when none is stored; the phone number is read by indexer, so it
            // is expected to exist when the open-service button is shown.
            string sessionKey = IsolatedStorageSettings.ApplicationSettings.Contains("FIELD_USER_SESSION_KEY") ? (string)IsolatedStorageSettings.ApplicationSettings["FIELD_USER_SESSION_KEY"] : "23456";
            string url = string.Format(@"http://apps.ringservice.example/android/crbt/opencrbt/{0}.do?phonenum={1}",
                 sessionKey, IsolatedStorageSettings.ApplicationSettings["FIELD_USER_PHONE_NUM"]);
            this.txt_message.Text = "正在开通彩铃服务，请稍等......";
            // The button stays disabled while the request is out so it cannot be sent twice; only
            // the failure paths enable it again, so after acceptance it remains disabled.
            this.btn_openCrbt.IsEnabled = false;
            WebClientUtil.ExecuteDownString(url, tr =>
            {
                var result = tr.ReadToEnd();
                // A trimmed reply of exactly "0" means the request was accepted; any other body is
                // reported the same way as a network error.
                if ("0".Equals(result.Trim()))
                {
                    MessageBox.Show("开通彩铃服务请求已成功受理，开通结果将在２４小时之内以短信方式通知你。开通成功后，即可订购彩铃！\n  祝你开通成功！", "提示:", MessageBoxButton.OK);
                    this.txt_message.Text = "开通彩铃服务请求已受理,正在等待处理结果，请您稍后收到短信通知后再回来体验！谢谢！";
                }
                else
                {
                    this.txt_message.Text = "网络异常，开通彩铃服务失败，请稍后再试！";
                    this.btn_openCrbt.IsEnabled = true;
                }
            }, ex =>
            {
                this.txt_message.Text = "网络异常，开通彩铃服务失败，请稍后再试！";
                this.btn_openCrbt.IsEnabled = true;
            }, () =>
            {
            }
            );
        }

        private void btn_reset_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling returns before anything is removed, leaving registration intact.
            MessageBoxResult result = MessageBox.Show("确定重置号码吗？注意：此操作会导致您需要重新注册哦！", "提示：", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }
            // Clears the same four keys and three App caches as the expiry branch, so registration
            // starts with no previous number, service flag, session key or expiry stamp.
            IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_USER_PHONE_NUM");
            IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_USER_IS_OPEN_CRBT");
            IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_USER_SESSION_KEY");
            IsolatedStorageSettings.ApplicationSettings.Remove("FIELD_TEST_PHONE_VALIDDATE");
            (App.Current as App).recommCrbtList = null;
            (App.Current as App).shouYeData = null;
            (App.Current as App).userCrbtLib = null;
            NavigationService.Navigate(new Uri("/views/UserRegister.xaml", UriKind.Relative));
            (App.Current as App).registercount++;

        }
    }
}
