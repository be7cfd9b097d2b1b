/*
 * Drives the app end to end through the PhoneTest base, the way a user would. Each test sends text
 * commands such as type, tap, select, back, start and resume, then checks the screen text that
 * comes back. It also checks the stored Settings, the media player and the state Service holds for
 * a number. Register and Stored prepare a user, and Answer replies to the message box a command
 * raises. Fault replaces service replies for request paths it matches. Within a test the order of
 * commands matters, because each one acts on the screen the previous one left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Xna.Framework.Media;
using WindowsPhone;
using Xunit;

/// <summary>One test for each thing a user does with the app, driven as a user drives it.</summary>
public class JobTests : PhoneTest
{
    /// <summary>
    /// Registering this number reaches MainPage, and the open flag is stored as "1", so most tests
    /// start from it.
    /// </summary>
    private const string Subscriber = "18900000001";
    /// <summary>
    /// Registering this number shows the open button instead, and tapping that button flips
    /// Service.IsOpen for it.
    /// </summary>
    private const string NotOpen = "18900000002";

    [Fact]
    public void StartOpensIndexPageWhichSendsAFirstUserToRegister()
    {
        // With no stored number, Start shows UserRegister. One back shows IndexPage, and a second
        // back ends the app, which must not record a crash.
        Assert.StartsWith("== UserRegister ==", Start());
        Do("back");
        Assert.StartsWith("== IndexPage ==", Phone.Screen());
        Do("back");
        Assert.True(Phone.Ended);
        Assert.Null(Phone.Crash);
    }

    [Fact]
    public void StartWithoutNetworkSaysSo()
    {
        // unshare -n runs the launcher in a new network namespace, so the app sees no network.
        // Stdin and stdout are redirected so the session can be scripted and captured.
        ProcessStartInfo start = new ProcessStartInfo("unshare", "-n dotnet " + Path.Combine(AppContext.BaseDirectory, "Launcher.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        start.Environment["PHONE_SETTINGS_DIR"] = Environment.GetEnvironmentVariable("PHONE_SETTINGS_DIR");
        using (Process launcher = Process.Start(start))
        {
            // quit is written first so the session ends and ReadToEnd can return. The output is
            // read fully before WaitForExit, so a full pipe cannot stall the child.
            launcher.StandardInput.WriteLine("quit");
            string screen = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            Assert.Contains("== IndexPage ==", screen);
            Assert.Contains("您的网络不可用，请启用网络后再试！", screen);
        }
    }

    [Fact]
    public void RegisterStoresTheNumberAndEntersTheApp()
    {
        Start();
        Do("type txtb_phonenum " + Subscriber);
        string screen = Do("tap btn_getCheckCode");
        // After a code is requested, focus moves to the empty code box and the register button
        // stays enabled.
        Assert.Contains("txtb_checkcode [text box] \"\" (focus)", screen);
        Assert.DoesNotContain("btn_register [button] 注册 (disabled)", screen);
        // Code gives the check code issued for the number, so the test types the right one.
        Do("type txtb_checkcode " + Code(Subscriber));
        Assert.StartsWith("== MainPage ==", Do("tap btn_register"));
        Assert.Equal(Subscriber, Settings["FIELD_USER_PHONE_NUM"]);
        Assert.Equal("1", Settings["FIELD_USER_IS_OPEN_CRBT"]);
        // Only the length of the session key is checked, 32 characters, because its value varies.
        Assert.Equal(32, ((string)Settings["FIELD_USER_SESSION_KEY"]).Length);
        // An ordinary number stores no test-phone end-date field; contrast the test-phone case
        // further down.
        Assert.False(Settings.Contains("FIELD_TEST_PHONE_VALIDDATE"));
    }

    [Fact]
    public void EnterWithoutCrbtAsksTheServiceAgainAndOffersToOpenIt()
    {
        // Stored is passed false here, yet a session key must exist afterwards, so the start
        // itself must sign in again.
        Stored(NotOpen, "0", false);
        string screen = Start();
        Assert.Contains("暂未开通彩铃服务", screen);
        Assert.Contains("btn_openCrbt [button] 开通彩铃服务", screen);
        Assert.True(Settings.Contains("FIELD_USER_SESSION_KEY"));
    }

    [Fact]
    public void OpenCrbtIsAccepted()
    {
        Register(NotOpen);
        string screen = Do("tap btn_openCrbt");
        // LastMessage is caption, newline, then text. An empty caption gives the leading newline
        // seen in other messages, so index 1 is always the text.
        Assert.StartsWith("开通彩铃服务请求已成功受理", LastMessage.Split('\n')[1]);
        Assert.Contains("开通彩铃服务请求已受理,正在等待处理结果", screen);
        Assert.True(Service.IsOpen(NotOpen));
    }

    [Fact]
    public void ResetNumberClearsTheRegistrationOnlyWhenConfirmed()
    {
        Register(Subscriber);
        // Back from MainPage shows the page that carries the reset button.
        Assert.Contains("btn_reset [button] 重置号码", Do("back"));
        // Cancel must leave every field in place. Only OK clears the number, the open flag and the
        // session key, and returns to UserRegister.
        Answer("tap btn_reset", MessageBoxResult.Cancel);
        Assert.True(Settings.Contains("FIELD_USER_PHONE_NUM"));
        Assert.StartsWith("== UserRegister ==", Answer("tap btn_reset", MessageBoxResult.OK));
        Assert.False(Settings.Contains("FIELD_USER_PHONE_NUM"));
        Assert.False(Settings.Contains("FIELD_USER_IS_OPEN_CRBT"));
        Assert.False(Settings.Contains("FIELD_USER_SESSION_KEY"));
    }

    [Fact]
    public void LeaveAsksFirstAndDropsTheSessionKey()
    {
        Register(Subscriber);
        Do("back");
        // This back raises the exit question, and cancelling leaves MainPage on screen. The exact
        // caption and text are checked.
        Assert.StartsWith("== MainPage ==", Answer("back", MessageBoxResult.Cancel));
        Assert.Equal("提示：\n确定要退出手机铃声吗？", LastMessage);
        Do("back");
        // Confirming ends the app. Leaving drops only the session key, so the number is still
        // there for the next start.
        Answer("back", MessageBoxResult.OK);
        Assert.True(Phone.Ended);
        Assert.Null(Phone.Crash);
        Assert.False(Settings.Contains("FIELD_USER_SESSION_KEY"));
        Assert.True(Settings.Contains("FIELD_USER_PHONE_NUM"));
    }

    [Fact]
    public void TestPhoneMustRegisterAgainOnlyPastItsEndDate()
    {
        // The first test phone is sent back to UserRegister with nothing stored. The second enters
        // MainPage and keeps the end-date value the service gave it.
        Assert.StartsWith("== UserRegister ==", Register("18900000008"));
        Assert.False(Settings.Contains("FIELD_USER_PHONE_NUM"));
        Assert.False(Settings.Contains("FIELD_TEST_PHONE_VALIDDATE"));

        Assert.StartsWith("== MainPage ==", Register("18900000009"));
        Assert.Equal("20991231235959", Settings["FIELD_TEST_PHONE_VALIDDATE"]);
    }

    [Fact]
    public void MainPageShowsTheHomeDataTheLibraryAndTheRecommendedRings()
    {
        // No reload button on the screen means every MainPage load succeeded: number, default
        // ring, play mode and both three-item lists.
        string screen = Register(Subscriber);
        Assert.Contains("txt_phoneNum \"18900000001\"", screen);
        Assert.Contains("txt_default_crbt \"茉莉花\"", screen);
        Assert.Contains("rad_guding_paly [radio x] 固定播放", screen);
        Assert.Contains("lbox_ringLib [list] 3 items", screen);
        Assert.Contains("\"民乐音乐盒\"", screen);
        Assert.Contains("lbox_recommRingList [list] 3 items", screen);
        Assert.Contains("\"青花瓷\"", screen);
        Assert.DoesNotContain("重新加载", screen);
    }

    [Fact]
    public void PlayModeChangesWhenConfirmed()
    {
        Register(Subscriber);
        // Each mode change needs confirming. In random mode ("2" at the service) the home listen
        // button is hidden.
        string screen = Answer("tap rad_suiji_play", MessageBoxResult.OK);
        Assert.Equal("2", Service.PlayMode(Subscriber));
        Assert.Contains("rad_suiji_play [radio x] 随机播放", screen);
        Assert.Contains("rad_guding_paly [radio  ] 固定播放", screen);
        Assert.DoesNotContain("btn_crbt_try_listen_shouye", screen);

        // Switching back to fixed mode ("1") shows the default ring line again.
        screen = Answer("tap rad_guding_paly", MessageBoxResult.OK);
        Assert.Equal("1", Service.PlayMode(Subscriber));
        Assert.Contains("txt_default_crbt \"茉莉花\"", screen);
        Assert.Contains("rad_guding_paly [radio x] 固定播放", screen);

        // A setplaymode reply of result "0" must count as failure. The app shows the error, the
        // fixed radio stays checked, and the service keeps mode "1".
        Fault = path => path.Contains("setplaymode") ? "{\"result\":\"0\"}" : null;
        screen = Answer("tap rad_suiji_play", MessageBoxResult.OK);
        Assert.StartsWith("\n修改彩铃播放模式异常！", LastMessage);
        Assert.Contains("rad_guding_paly [radio x] 固定播放", screen);
        Assert.Contains("rad_suiji_play [radio  ] 随机播放", screen);
        Assert.Equal("1", Service.PlayMode(Subscriber));
    }

    [Fact]
    public void ListenPlaysAndPausesAndRefusesARingWithoutAddress()
    {
        Register(Subscriber);
        // The listen button's image shows pause.png while playing and Headset.png while paused.
        Assert.Contains("btn_crbt_try_listen_shouye [button] pause.png", Do("tap btn_crbt_try_listen_shouye"));
        Assert.Equal(MediaState.Playing, MediaPlayer.State);
        Assert.EndsWith("/810030001.mp3", MediaPlayer.Queue.ActiveSong.Name);
        Assert.Contains("btn_crbt_try_listen_shouye [button] Headset.png", Do("tap btn_crbt_try_listen_shouye"));
        Assert.Equal(MediaState.Paused, MediaPlayer.State);

        // Tapping inside item 1 of the recommended list plays that ring, 810030005.
        Do("tap lbox_recommRingList 1 2");
        Assert.Equal(MediaState.Playing, MediaPlayer.State);
        Assert.EndsWith("/810030005.mp3", MediaPlayer.Queue.ActiveSong.Name);

        // The music box at library item 2 has no playable address, so the app shows a failure
        // message instead of playing.
        Do("tap lbox_ringLib 2 2");
        Assert.Equal("\n播放歌曲失败，请尝试其他歌曲！", LastMessage);
    }

    [Fact]
    public void MyRingCanBeSetAsDefaultOrDeleted()
    {
        Register(Subscriber);
        // Item 0 is the current default, so its detail page shows no set-default, delete or buy
        // button.
        string screen = Do("select lbox_ringLib 0");
        Assert.Contains("textBlock12 \"茉莉花\"", screen);
        Assert.DoesNotContain("btn_setdefault", screen);
        Assert.DoesNotContain("btn_del", screen);
        Assert.DoesNotContain("btn_buy", screen);
        Do("back");

        Assert.Contains("textBlock14 \"罗大佑\"", Do("select lbox_ringLib 1"));
        // Setting item 1 as default hides the button and is recorded at the service. Going back
        // shows the new default on MainPage.
        Assert.DoesNotContain("btn_del", Do("tap btn_setdefault"));
        Assert.Equal("810030002", Service.DefaultRing(Subscriber));
        Assert.Contains("txt_default_crbt \"童年\"", Do("back"));

        Do("select lbox_ringLib 0");
        // Item 0 is no longer the default, so it can be deleted. Confirming returns to MainPage
        // with two items left.
        screen = Answer("tap btn_del", MessageBoxResult.OK);
        Assert.StartsWith("== MainPage ==", screen);
        Assert.Contains("lbox_ringLib [list] 2 items", screen);
        Assert.DoesNotContain("\"茉莉花\"", screen);
        Assert.DoesNotContain("810030001", Service.Library(Subscriber));
    }

    [Fact]
    public void RecommendedRingIsBoughtAndSetAsDefault()
    {
        Register(Subscriber);
        // A recommended ring shows its price. Buying it in fixed mode also makes it the default
        // and puts it first in the library.
        Assert.Contains("txt_crbtPrice \"5\"", Do("select lbox_recommRingList 0"));
        Answer("tap btn_buy", MessageBoxResult.OK);
        Assert.Equal("\n购买并设置默认铃声《青花瓷》成功！", LastMessage);
        Assert.Equal("810030004", Service.Library(Subscriber)[0]);
        Assert.Equal("810030004", Service.DefaultRing(Subscriber));
        string screen = Do("back");
        // The library grows from 3 to 4 items, and the bought ring is item 0.
        Assert.Contains("lbox_ringLib [list] 4 items\n  item 0:\n    #1 \"青花瓷\"", screen);
        Assert.Contains("txt_default_crbt \"青花瓷\"", screen);
    }

    [Fact]
    public void MusicBoxListsPlaysBuysAndIsDeleted()
    {
        Register(Subscriber);
        // Selecting library item 2 opens the music box page with its songs.
        string screen = Do("select lbox_ringLib 2");
        Assert.Contains("lb_musicbox \"民乐音乐盒\"", screen);
        Assert.Contains("\"步步高\"", screen);
        Assert.Contains("\"喜洋洋\"", screen);
        Do("tap lbox_MusicBoxList 0 3");
        Assert.EndsWith("/810030011.mp3", MediaPlayer.Queue.ActiveSong.Name);

        // Box songs are bought one at a time. The purchase checked here adds 810030012 to the
        // library, and the next one makes 810030011 the default.
        Assert.Contains("txt_crbtPrice \"1\"", Do("select lbox_MusicBoxList 1"));
        Answer("tap btn_buy", MessageBoxResult.OK);
        Assert.Contains("810030012", Service.Library(Subscriber));
        Assert.Contains("lb_musicbox \"民乐音乐盒\"", Do("back"));
        Do("select lbox_MusicBoxList 0");
        Answer("tap btn_buy", MessageBoxResult.OK);
        Assert.Equal("810030011", Service.DefaultRing(Subscriber));
        Do("back");
        Do("back");

        Do("select lbox_ringLib 3");
        // Deleting the box returns to MainPage and removes the box id 810050001 from the library.
        screen = Answer("tap btn_del", MessageBoxResult.OK);
        Assert.StartsWith("== MainPage ==", screen);
        Assert.DoesNotContain("民乐音乐盒", screen);
        Assert.DoesNotContain("810050001", Service.Library(Subscriber));
    }

    [Fact]
    public void AboutShowsTheHelpPage()
    {
        Register(Subscriber);
        string screen = Do("tap hlbtn_right");
        Assert.StartsWith("== About ==", screen);
        Assert.Contains("webBrowser1 [browser] 手机铃声 手机铃声 手机铃声是天翼彩铃客户端", screen);
    }

    [Fact]
    public void FunctionExplanationOpensHelp()
    {
        Register(Subscriber);
        string screen = Do("tap hlbtn_function_explain");
        Assert.StartsWith("== Help ==", screen);
        Assert.Contains("播放模式", screen);
    }

    [Fact]
    public void BackgroundKeepsTheDataAndResumesTheSong()
    {
        Register(Subscriber);
        Do("select lbox_ringLib 1");
        Do("tap btn_play");
        // start sends the app to the background and resume brings it back. The detail page must
        // come back still showing pause.png while its song plays.
        Do("start");
        Do("resume");
        Do("start");
        Assert.Contains("img_play [image] pause.png", Do("resume"));
        Do("back");
        Do("start");
        Assert.StartsWith("== MainPage ==", Do("resume"));

        // On MainPage the song must survive a background round trip: the same song, still playing,
        // with the page data kept.
        Do("tap btn_crbt_try_listen_shouye");
        string song = MediaPlayer.Queue.ActiveSong.Name;
        Do("start");
        Assert.True(Phone.InBackground);
        string screen = Do("resume");
        Assert.Contains("txt_default_crbt \"茉莉花\"", screen);
        Assert.Contains("lbox_ringLib [list] 3 items", screen);
        Assert.Equal(MediaState.Playing, MediaPlayer.State);
        Assert.Equal(song, MediaPlayer.Queue.ActiveSong.Name);
    }

    [Fact]
    public void RestartSignsInAgainAndLoadsMainPage()
    {
        Register(Subscriber);
        Do("back");
        // Leaving drops the session key but keeps the number, so the next Start shows the enter
        // button.
        Answer("back", MessageBoxResult.OK);
        Assert.True(Phone.Ended);

        Assert.Contains("btn_OK [button] 进入", Start());
        // With the service stopped, entering must fail without a crash. After the service
        // restarts, going back and entering again signs in anew and loads MainPage.
        StopService();
        Do("tap btn_OK");
        Assert.Null(Phone.Crash);
        StartService();
        Do("back");
        string screen = Do("tap btn_OK");
        Assert.StartsWith("== MainPage ==", screen);
        Assert.Contains("txt_default_crbt \"茉莉花\"", screen);
        Assert.True(Settings.Contains("FIELD_USER_SESSION_KEY"));
    }
}
