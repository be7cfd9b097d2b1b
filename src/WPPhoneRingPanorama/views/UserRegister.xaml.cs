/*
 * Registers a phone number with a remote service in two stages. The get-code button checks that
 * the number is digits only and asks the server whether it is a CDMA number. It stores that 0/1
 * answer in the application settings, then requests a verification code to be sent to the phone.
 * The register button sends the number and the code. On success it stores the phone number,
 * session key, CRBT flag and an optional valid date in IsolatedStorageSettings, then navigates
 * back. Enabled states gate each stage, and the page State dictionary carries the number and those
 * states across navigation away and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Wazup.Helpers;
using System.IO;
using System.Json;
using Microsoft.Phone.Shell;
using System.Text.RegularExpressions;
using System.IO.IsolatedStorage;

namespace WPPhoneRingPanorama.views
{
    public partial class UserRegister : PhoneApplicationPage
    {
        /// <summary>
        /// This is the application-wide settings store. Both the check-code flow and the register
        /// flow write keys here and call Save.
        /// </summary>
        IsolatedStorageSettings settings;

        public UserRegister()
        {
            InitializeComponent();

            settings = IsolatedStorageSettings.ApplicationSettings;

            txtb_phonenum.Text = "";
            txtb_checkcode.Text = "";

            // The phone number box receives focus once the page has loaded.
            this.Loaded += new RoutedEventHandler(UserRegister_Loaded);
        }

        private void UserRegister_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtb_phonenum.Focus();
        }

        /// <summary>
        /// 退出该页面时保存（暂存）页面参数
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // The phone number is overwritten if already present, while the three enabled flags
            // are added. OnNavigatedTo removes all four keys after reading them, so the next
            // departure starts without them.
            if (this.State.ContainsKey("phonenum"))
            {
                this.State["phonenum"] = this.txtb_phonenum.Text;
            }
            else
            {
                this.State.Add("phonenum", this.txtb_phonenum.Text);
            }

            this.State.Add("is_txtb_checkcode_enabled", this.txtb_checkcode.IsEnabled);
            this.State.Add("is_btn_register_enabled", this.btn_register.IsEnabled);
            this.State.Add("is_btn_getcheckcode_enabled", this.btn_getCheckCode.IsEnabled);
            // Records this page as the last page left. This goes into the persistent application
            // settings, not the transient page State.
            IsolatedStorageSettings.ApplicationSettings["FromPage"] = "UserRegister";

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// 用于跳转到该页面时接收参数
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            //接收暂存的手机号码
            object phonenum = "";
            // Each key is read and then removed, so a restored value applies once. When a key is
            // absent, as on a first visit, the constructor's and the XAML defaults stay.
            if (this.State.TryGetValue("phonenum", out phonenum))
            {
                this.txtb_phonenum.Text = (string)phonenum;
                this.State.Remove("phonenum");
            }

            if (this.State.ContainsKey("is_txtb_checkcode_enabled"))
            {
                this.txtb_checkcode.IsEnabled = (bool)this.State["is_txtb_checkcode_enabled"];
                // The code box gets focus again only if the code stage had already been reached.
                if (this.txtb_checkcode.IsEnabled)
                {
                    this.txtb_checkcode.Focus();
                }

                this.State.Remove("is_txtb_checkcode_enabled");
            }

            if (this.State.ContainsKey("is_btn_register_enabled"))
            {
                this.btn_register.IsEnabled = (bool)this.State["is_btn_register_enabled"];
                this.State.Remove("is_btn_register_enabled");
            }

            if (this.State.ContainsKey("is_btn_getcheckcode_enabled"))
            {
                this.btn_getCheckCode.IsEnabled = (bool)this.State["is_btn_getcheckcode_enabled"];
                this.State.Remove("is_btn_getcheckcode_enabled");
            }

            base.OnNavigatedTo(e);
        }        

        /// <summary>
        /// 触发注册事件
        /// </summary>
        private void btn_register_Click(object sender, RoutedEventArgs e)
        {
            //识别完成后将对话框关闭，并传回参数
            string phonenum = this.txtb_phonenum.Text.Trim();
            string checkcode = this.txtb_checkcode.Text.Trim();

            // Both values were trimmed, so input made only of whitespace counts as empty here.
            if (phonenum.Equals(""))
            {
                MessageBox.Show("请先输入天翼手机号码！");
                this.txtb_phonenum.Focus();

                return;
            }

            if (checkcode.Equals(""))
            {
                MessageBox.Show("请输入获取的验证码！");
                this.txtb_checkcode.Focus();

                return;
            }

            WebClient myService = new WebClient();
            show_pb_waiting();
            this.btn_register.IsEnabled = false;

            // The trimmed number and code form two path segments. The JSON reply carries either
            // "errorcode" or the session fields read below.
            string url = string.Format("http://apps.ringservice.example/android/server/recognizeuser/{0}/{1}.do", this.txtb_phonenum.Text.Trim(), this.txtb_checkcode.Text.Trim());
            Uri uri = new Uri(url);
            myService.DownloadStringAsync(uri);
            myService.DownloadStringCompleted += (s, de) =>
            {
                // On a transport error, only the register button (the sender) is re-enabled and
                // the progress indicator is hidden.
                if (de.Error != null)
                {
                    hide_pb_waiting();

                    MessageBox.Show("发生网络异常，请稍后再试！");
                    (sender as Button).IsEnabled = true;

                    return;
                }

                TextReader reader = new StringReader(de.Result);
                JsonValue json = JsonValue.Load(reader);

                // Any errorcode ends the attempt. The existing comments explain -1 and -2; every
                // other code gets the network message. Each branch re-enables both buttons so the
                // user can request a new code or retry.
                if (json.ContainsKey("errorcode"))
                {
                    hide_pb_waiting();

                    //-1 失败：当前手机号码及验证码没有经过验证或验证过期;
                    if ("-1".Equals((string)json["errorcode"]))
                    {
                        MessageBox.Show("没有验证码缓存或失效");
                        this.btn_getCheckCode.IsEnabled = true;
                        this.btn_register.IsEnabled = true;
                    }
                    else if ("-2".Equals((string)json["errorcode"]))
                        //-2 验证码错误：输入未收到的手机验证码时，服务器端会返回此错误信息提示;
                    {
                        MessageBox.Show("匹配服务器端缓存验证码");
                        this.btn_getCheckCode.IsEnabled = true;
                        this.btn_register.IsEnabled = true;
                    }
                    else
                    {
                        MessageBox.Show("发生网络异常，请稍后再试！");
                        this.btn_getCheckCode.IsEnabled = true;
                        this.btn_register.IsEnabled = true;
                    }

                    return;
                }

                // This is the success path. The stored values come from the trimmed text box and
                // from the JSON fields "sessionkey" and "iscrbtuser". Exactly "true" maps to "1",
                // and anything else maps to "0".
                settings["FIELD_USER_PHONE_NUM"] = this.txtb_phonenum.Text.Trim();
                settings["FIELD_USER_SESSION_KEY"] = (string)json["sessionkey"];
                if (!settings.Contains("FIELD_USER_IS_OPEN_CRBT"))
                {
                    settings.Add("FIELD_USER_IS_OPEN_CRBT", "true".Equals((string)json["iscrbtuser"]) ? "1" : "0");
                }
                else
                {
                    settings["FIELD_USER_IS_OPEN_CRBT"] = "true".Equals((string)json["iscrbtuser"]) ? "1" : "0";
                }

                //增加对测试手机的验证使用时间判定
                if (settings.Contains("FIELD_TEST_PHONE_VALIDDATE"))
                {
                    // Any earlier valid date is removed first, so a reply without "validdate"
                    // leaves no stale date behind.
                    settings.Remove("FIELD_TEST_PHONE_VALIDDATE");
                }
                //测试手机到期日期(yyyyMMdd)
                if (json.ContainsKey("validdate"))
                {
                    settings.Add("FIELD_TEST_PHONE_VALIDDATE", (string)json["validdate"]);
                }
                // All the setting changes are persisted together before the page returns to the
                // previous one.
                settings.Save();

                hide_pb_waiting();

                goBack();
            };
        }

        private void recognizeUserHandler(object sender, DownloadStringCompletedEventArgs e)
        {
        }

        /// <summary>
        /// 获取验证码
        /// </summary>
        private void getCheckCode()
        {
            // The arguments fill {0} with the number, {1} with the phone type, {2} with the SDK
            // version and {3} with the literal "1". {4} gets the current tick count as "t", which
            // makes each URL unique. Together with the no-cache header, this keeps a cached reply
            // from being reused.
            string url = string.Format("http://apps.ringservice.example/android/server/getcheckcode/{0}.do?t={4}&phonetype={1}&sdkversion={2}&appversion={3}",
             this.txtb_phonenum.Text.Trim(), AppConfig.phonetype, AppConfig.sdkversion, "1", System.DateTime.Now.Ticks
                );
             WebClient myService = new WebClient();
             myService.Headers["Cache-Control"] = "no-cache";
             Uri uri = new Uri(url);

             // Only a body of exactly "true" counts as success. Success enables the code box and
             // the register button while the get-code button stays disabled; any other outcome
             // re-enables the get-code button.
             myService.DownloadStringCompleted += (sender, e) =>
             {
                 hide_pb_waiting();

                 if (e.Error != null)
                 {
                     MessageBox.Show("获取验证码异常，请稍后再试！");
                     this.btn_getCheckCode.IsEnabled = true;
                     return;
                 }

                 if ("true".Equals(e.Result))
                 {
                     MessageBox.Show("请稍等，验证码正在发送到您的手机上！");

                     //清空对话框输入，重新可以输入下一步获取的验证码
                     this.txtb_checkcode.Text = "";
                     this.txtb_checkcode.IsEnabled = true;
                     this.txtb_checkcode.Focus();

                     this.btn_register.IsEnabled = true;
                 }
                 else
                 {
                     MessageBox.Show("获取验证码异常，请稍后再试！");
                     this.btn_getCheckCode.IsEnabled = true;
                 }
             };

             myService.DownloadStringAsync(uri);
        }

        /// <summary>
        /// 关闭识别界面
        /// </summary>
        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            goBack();
        }

        private void btn_getCheckCode_Click(object sender, RoutedEventArgs e)
        {
            // The number must be one or more digits with no other characters. For example,
            // "1331234" passes, while "133-1234" and "" fail. The length is not checked.
            Regex reg = new Regex(@"^\d+$");
            if (!reg.IsMatch(this.txtb_phonenum.Text.Trim()))
            {
                MessageBox.Show("必须输入正确的天翼手机号码才能获取验证码哦！");
                this.txtb_phonenum.Focus();

                return;
            }

            show_pb_waiting();

            (sender as Button).IsEnabled = false;
            // Both buttons stay disabled while the chained requests run. Every failure path
            // re-enables the get-code button.
            this.btn_register.IsEnabled = false;

            //判断是否CDMA用户：0|1
            //云服务器判定CDMA用户接口
            //GET /iscdmaphonenum/{phonenum}.do
            //向客户端返回该手机号码是否为CDMA用户：返回0|1，0=>非CDMA用户；1=>CDMA用户

            WebClient myService = new WebClient();
            // The server answers "0" for a non-CDMA number and "1" for a CDMA number.
            string url = string.Format("http://apps.ringservice.example/android/server/iscdmaphonenum/{0}.do", this.txtb_phonenum.Text.Trim());
            Uri uri = new Uri(url);
            myService.DownloadStringCompleted += (s, de) =>
            {
                if (de.Error != null)
                {
                    hide_pb_waiting();

                    MessageBox.Show("发生网络异常，请稍后再试！");
                    (sender as Button).IsEnabled = true;

                    this.btn_getCheckCode.IsEnabled = true;
                    
                    return;
                }

                // Either "0" or "1" is accepted. It is stored as FIELD_USER_IS_OPEN_CRBT, and
                // getCheckCode then starts the second request, whose handler hides the progress
                // indicator and updates the buttons. Any other body is an error reply containing
                // "errorcode", which gets the network message, or else it is treated as a number
                // that was not accepted.
                try
                {
                    //判断是否是天翼用户，如果是，则再向服务器端请求获取验证码
                    if ("0".Equals(de.Result) || "1".Equals(de.Result))
                    {
                        // Removing the key before adding it replaces any earlier value without a
                        // duplicate-key error.
                        if (settings.Contains("FIELD_USER_IS_OPEN_CRBT"))
                        {
                            settings.Remove("FIELD_USER_IS_OPEN_CRBT");
                        }
                        settings.Add("FIELD_USER_IS_OPEN_CRBT", de.Result);
                        settings.Save();

                        //调用获取验证码接口
                        getCheckCode();
                    }
                    else //非天翼手机用户，先不放开条件进行验证
                    {
                        if( de.Result.Contains("errorcode"))
                        {
                            hide_pb_waiting();

                            MessageBox.Show("发生网络异常，请稍后再试！");
                            (sender as Button).IsEnabled = true;
                        }
                        else
                        {
                            hide_pb_waiting();

                            MessageBox.Show("必须输入正确的天翼手机号码才能获取验证码哦！");
                            this.txtb_phonenum.Focus();

                            this.btn_getCheckCode.IsEnabled = true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Exceptions raised while saving settings or starting the code request are
                    // reported as a network error.
                    hide_pb_waiting();

                    MessageBox.Show("发生网络异常，请稍后再试！");
                    (sender as Button).IsEnabled = true;
                }
            };
            
            myService.DownloadStringAsync(uri);

        }

        /// <summary>
        /// 捕获回车键自动移动到下一个输入框
        /// </summary>
        private void txtb_checkcode_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the register button, and that button's GotFocus handler starts
            // registration, so Enter submits the form.
            if (e.Key == Key.Enter)
            {
                this.btn_register.Focus();
            }
            else
            {
                //过滤字符的输入（允许输入为数字）
                if (e.Key >= Key.D0 && e.Key <= Key.D9) // number
                {
                }
                else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) // number
                {
                }
                else 
                {
                    // Any key other than a top-row or numpad digit is marked handled, so the text
                    // box ignores it.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Focusing the register button, whether by a tap or by Enter from the code box, runs the
        /// same checks and request as a click.
        /// </summary>
        private void btn_register_GotFocus(object sender, RoutedEventArgs e)
        {
            this.btn_register_Click(sender, e);
        }

        private void show_pb_waiting()
        {
            // Each asynchronous path calls hide_pb_waiting before it finishes, including the error
            // paths.
            pb_waiting.ShowProgress = true;
        }

        private void hide_pb_waiting()
        {
            pb_waiting.ShowProgress = false;
        }

        private void txtb_phonenum_KeyDown(object sender, KeyEventArgs e)
        {
            //过滤字符的输入（允许输入为数字）
            if (e.Key >= Key.D0 && e.Key <= Key.D9) // number
            {
            }
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) // number
            {
            }
            else 
            {
                // This is the same digit-only filter as the code box, but here Enter is also
                // swallowed.
                e.Handled = true;
            }
        }

        private void goBack()
        {
            // Both a successful registration and the close button return to the previous page in
            // the back stack.
            this.NavigationService.GoBack();
        }
}
}
