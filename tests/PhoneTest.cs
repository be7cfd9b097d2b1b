using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CrbtServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using WindowsPhone;
using WPPhoneRingPanorama;

// The phone is one per process: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the app as the phone's launcher does, against the CRBT service replacement on loopback, with fresh settings.</summary>
public abstract class PhoneTest : IDisposable
{
    protected readonly CrbtService Service = new CrbtService(Path.Combine(AppContext.BaseDirectory, "crbt-data.json"));
    private readonly string settings = Directory.CreateTempSubdirectory("phone-settings").FullName;
    private WebApplication server;
    private string url = "http://127.0.0.1:0";
    /// <summary>Given a request's path, an answer in place of the service's, "" to drop the connection, or null.</summary>
    protected Func<string, string> Fault = path => null;

    protected PhoneTest()
    {
        Environment.SetEnvironmentVariable("PHONE_SETTINGS_DIR", settings);
        StartService();
    }

    protected void StartService()
    {
        server = Program.Create(url, Service);
        server.Use(async (context, next) =>
        {
            string answer = Fault(context.Request.Path);
            if (answer == null) await next();
            else if (answer == "") context.Abort();
            else await context.Response.WriteAsync(answer);
        });
        server.Start();
        url = server.Urls.First();
        WebRequest.DefaultWebProxy = new WebProxy(url);
    }

    protected void StopService()
    {
        System.Threading.Tasks.Task.Run(() => server.StopAsync()).Wait(); // not on the phone's UI thread, which waits
    }

    protected static IsolatedStorageSettings Settings
    {
        get { return IsolatedStorageSettings.ApplicationSettings; }
    }

    protected static string Start()
    {
        Phone.Start(typeof(App).Assembly);
        return Phone.Screen();
    }

    protected static string Do(string command)
    {
        return Phone.Command(command);
    }

    protected static string Answer(string command, params System.Windows.MessageBoxResult[] answers)
    {
        foreach (System.Windows.MessageBoxResult answer in answers) Phone.Answers.Enqueue(answer);
        return Phone.Command(command);
    }

    protected static string LastMessage
    {
        get { return Phone.Messages.LastOrDefault(); }
    }

    protected string Code(string phone)
    {
        return Regex.Match(Service.Outbox.Last(m => m.StartsWith("SMS to " + phone)), @": \D*(\d{6})").Groups[1].Value;
    }

    /// <summary>Registers on UserRegister as the user does; the app then goes on from IndexPage.</summary>
    protected string Register(string phone)
    {
        Start();
        Do("type txtb_phonenum " + phone);
        Do("tap btn_getCheckCode");
        Do("type txtb_checkcode " + Code(phone));
        return Do("tap btn_register");
    }

    /// <summary>A registration stored by an earlier run of the app, with a session key the service gave.</summary>
    protected void Stored(string phone, string open, bool withSessionKey)
    {
        Settings["FIELD_USER_PHONE_NUM"] = phone;
        Settings["FIELD_USER_IS_OPEN_CRBT"] = open;
        Settings["FromPage"] = "IndexPage";
        if (withSessionKey)
        {
            Service.GetCheckCode(phone);
            Settings["FIELD_USER_SESSION_KEY"] = (string)JsonNode.Parse(Service.RecognizeUser(phone, Code(phone)))["sessionkey"];
        }
        Settings.Save();
    }

    public void Dispose()
    {
        Phone.End();
        StopService();
        Directory.Delete(settings, true);
    }
}
