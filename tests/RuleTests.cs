/*
 * Checks the rules and failure paths beneath the user tasks: number and code checks on
 * UserRegister, renewal of a forgotten session key, reload after a failed load, play-mode limits
 * and music-box defaults. Failures come from StopService or from Fault, which replaces the reply
 * for request paths it matches. Fault is reset to return null before any steps that need real
 * replies.
 */
using System.Text.RegularExpressions;
using System.Windows;
using WindowsPhone;
using Xunit;

/// <summary>The rules and error paths that the user's tasks rest on.</summary>
public class RuleTests : PhoneTest
{
    private const string Subscriber = "18900000001";

    [Fact]
    public void RegisterChecksTheNumberAndTheCode()
    {
        Start();
        Do("tap btn_getCheckCode");
        Assert.Equal("\n必须输入正确的天翼手机号码才能获取验证码哦！", LastMessage);
        // Typing keeps only the digits, so spaces and letters are dropped from the box.
        Assert.Contains("txtb_phonenum [text box] \"18900000001\"", Do("type txtb_phonenum 1890000 0001a"));

        // This number is refused before any request is made: the button stays enabled and
        // Service.Outbox stays empty.
        Do("type txtb_phonenum 13800000000");
        Assert.Contains("btn_getCheckCode [button] 获取验证码\n", Do("tap btn_getCheckCode"));
        Assert.Equal("\n必须输入正确的天翼手机号码才能获取验证码哦！", LastMessage);
        Assert.Empty(Service.Outbox);

        // A getcheckcode reply of false must be reported as a failure to get the code.
        Fault = path => path.Contains("getcheckcode") ? "false" : null;
        Do("type txtb_phonenum " + Subscriber);
        Assert.Contains("btn_getCheckCode [button] 获取验证码\n", Do("tap btn_getCheckCode"));
        Assert.Equal("\n获取验证码异常，请稍后再试！", LastMessage);
        Fault = path => null;
        // With real replies back, a code is issued, but registering with an empty code box is
        // refused locally.
        Do("tap btn_getCheckCode");
        Do("tap btn_register");
        Assert.Equal("\n请输入获取的验证码！", LastMessage);

        // The chosen code is always different from the issued one.
        string wrong = Code(Subscriber) == "000000" ? "111111" : "000000";
        Do("type txtb_checkcode " + wrong);
        Do("tap btn_register");
        Assert.Equal("\n匹配服务器端缓存验证码", LastMessage);

        // After the number changes, the service has no cached code for it, so registration fails
        // and no number is stored.
        Do("type txtb_phonenum 18900000002");
        Do("tap btn_register");
        Assert.Equal("\n没有验证码缓存或失效", LastMessage);
        Assert.False(Settings.Contains("FIELD_USER_PHONE_NUM"));
    }

    [Fact]
    public void MainPageGetsANewSessionKeyWhereTheServiceForgotIt()
    {
        // A key the service does not know makes the start fetch a new key and still load the
        // default ring.
        Stored(Subscriber, "1", false);
        Settings["FIELD_USER_SESSION_KEY"] = "0123456789abcdef0123456789abcdef";
        Settings.Save();
        string screen = Start();
        Assert.Contains("txt_default_crbt \"茉莉花\"", screen);
        string key = (string)Settings["FIELD_USER_SESSION_KEY"];
        Assert.NotEqual("0123456789abcdef0123456789abcdef", key);

        int refused = 0; // only the default ring forgets the key, a few times, so that retrying with it ends too
        // Only the getdefaultring path that carries the current key gets errorcode -1. The first
        // ten matching calls fail and the eleventh passes. Once a new key is stored, the path no
        // longer matches, so the counter stops growing.
        Fault = path => path.Contains("getdefaultring/" + key) && refused++ < 10 ? "{\"errorcode\":\"-1\"}" : null;
        // Ending the app makes the next Start read the saved key.
        Phone.End();
        Assert.Contains("txt_default_crbt \"茉莉花\"", Start());
        Assert.NotEqual(key, Settings["FIELD_USER_SESSION_KEY"]);
    }

    [Fact]
    public void FailedLoadShowsReloadWhichLoadsAgain()
    {
        // With the service down at start, MainPage still opens. It shows a load error and a reload
        // button known only by its #n id.
        Stored(Subscriber, "1", true);
        StopService();
        string screen = Start();
        Assert.StartsWith("== MainPage ==", screen);
        Assert.StartsWith("\n加载", LastMessage);
        // The regex captures that #n id; tap takes it without the #.
        string reload = Regex.Match(screen, @"(#\d+) \[button\] 重新加载").Groups[1].Value;
        Assert.NotEmpty(reload);

        StartService();
        screen = Do("tap " + reload.TrimStart('#'));
        Assert.Contains("txt_default_crbt \"茉莉花\"", screen);
        Assert.Contains("lbox_ringLib [list] 3 items", screen);
        Assert.DoesNotContain("重新加载", screen);
    }

    [Fact]
    public void FailedDefaultRingShowsReloadAndLeavesTheLibraryUsable()
    {
        // An empty getdefaultring reply fails only that load, so a library ring can still be set
        // as default.
        Fault = path => path.Contains("getdefaultring") ? "" : null;
        string screen = Register(Subscriber);
        Assert.StartsWith("\n加载默认彩铃数据异常！", LastMessage);
        Assert.Matches(@"#\d+ \[button\] 重新加载", screen);

        Do("select lbox_ringLib 1");
        Assert.DoesNotContain("btn_setdefault", Do("tap btn_setdefault"));
        Assert.Equal("\n设置默认铃声《童年》成功！", LastMessage);
        Assert.Equal("810030002", Service.DefaultRing(Subscriber));

        // Once Fault is cleared, going back reloads MainPage and shows the new default.
        Fault = path => null;
        Assert.Contains("txt_default_crbt \"童年\"", Do("back"));
    }

    [Fact]
    public void CancelledPlayModeChangePutsTheRadioButtonsBack()
    {
        Register(Subscriber);
        // Cancelling puts the radio buttons back and leaves the service in mode "1".
        string screen = Answer("tap rad_suiji_play", MessageBoxResult.Cancel);
        Assert.Contains("rad_guding_paly [radio x] 固定播放", screen);
        Assert.Contains("rad_suiji_play [radio  ] 随机播放", screen);
        Assert.Equal("1", Service.PlayMode(Subscriber));
    }

    [Fact]
    public void RandomModeKeepsTheDefaultRing()
    {
        // In random mode, setting a default is refused. Buying a ring adds it to the library
        // without changing the default.
        Register(Subscriber);
        Answer("tap rad_suiji_play", MessageBoxResult.OK);

        Do("select lbox_ringLib 1");
        Do("tap btn_setdefault");
        Assert.Contains("只有\"固定播放模式\"才能尝试设置默认铃声", LastMessage);
        Do("back");

        Do("select lbox_recommRingList 1");
        Answer("tap btn_buy", MessageBoxResult.OK);
        Assert.Equal("\n购买铃声《传奇》成功！", LastMessage);
        Assert.Contains("810030005", Service.Library(Subscriber));
        Assert.Equal("810030001", Service.DefaultRing(Subscriber));
    }

    [Fact]
    public void FirstRingBoughtStartsAnEmptyLibrary()
    {
        // The service opens CRBT for the stored key, so the app starts with an empty library. The
        // first bought ring becomes item 0 of a one-item list.
        Stored("18900000002", "1", true);
        Service.OpenCrbt((string)Settings["FIELD_USER_SESSION_KEY"]);
        Assert.Contains("lbox_ringLib [list] 0 items", Start());
        Do("select lbox_recommRingList 1");
        Answer("tap btn_buy", MessageBoxResult.OK);
        Assert.Contains("lbox_ringLib [list] 1 items\n  item 0:\n    #1 \"传奇\"", Do("back"));
    }

    [Fact]
    public void MusicBoxSetsDefaultsWithoutGoingHomeInBetween()
    {
        // After a box song is bought and the box page shown again, set-default there sets the
        // whole box, id 810050001.
        Register(Subscriber);
        Do("select lbox_ringLib 2");
        Do("select lbox_MusicBoxList 1");
        Answer("tap btn_buy", MessageBoxResult.OK);
        Do("back");
        Do("tap btn_setdefault");
        Assert.Equal("\n设置默认铃声《民乐音乐盒》成功！", LastMessage);
        Assert.Equal("810050001", Service.DefaultRing(Subscriber));
        Assert.Contains("txt_default_crbt \"民乐音乐盒\"", Do("back"));

        // The box is now library item 3. Setting box song 1 as default on its detail page hides
        // the button and makes 810030012 the default.
        Do("select lbox_ringLib 3");
        Do("select lbox_MusicBoxList 0");
        Answer("tap btn_buy", MessageBoxResult.OK);
        Do("back");
        Do("select lbox_MusicBoxList 1");
        Assert.DoesNotContain("btn_setdefault", Do("tap btn_setdefault"));
        Assert.Equal("\n设置默认铃声《喜洋洋》成功！", LastMessage);
        Assert.Equal("810030012", Service.DefaultRing(Subscriber));
    }
}
