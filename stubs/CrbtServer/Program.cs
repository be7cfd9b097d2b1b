// Replaces the CRBT service: serves its HTTP calls on 127.0.0.1. The app reaches it through the
// http_proxy setting (Kestrel takes a proxy's absolute request targets and routes them by path).
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CrbtServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : (Environment.GetEnvironmentVariable("CRBT_PORT") ?? "8090");
            WebApplication app = Create("http://127.0.0.1:" + port, new CrbtService(Path.Combine(AppContext.BaseDirectory, "crbt-data.json")));
            Console.WriteLine("CRBT service on http://127.0.0.1:" + port);
            app.Run();
        }

        public static WebApplication Create(string url, CrbtService crbt)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            WebApplication app = builder.Build();
            Map(app, "/android/server/iscdmaphonenum/{phone}.do", r => crbt.IsCdmaPhoneNum(Value(r, "phone")));
            Map(app, "/android/server/getcheckcode/{phone}.do", r => crbt.GetCheckCode(Value(r, "phone")));
            Map(app, "/android/server/recognizeuser/{phone}/{code}.do", r => crbt.RecognizeUser(Value(r, "phone"), Value(r, "code")));
            Map(app, "/android/server/recognizeuser/{phone}/{random}/{md5}.do", r => crbt.RecognizeUser(Value(r, "phone"), Value(r, "random"), Value(r, "md5")));
            Map(app, "/android/crbt/opencrbt/{key}.do", r => crbt.OpenCrbt(Value(r, "key")));
            Map(app, "/android/crbt/userringlist/{key}/{page}.do", r => crbt.UserRingList(Value(r, "key")));
            Map(app, "/android/recommend/crbtringlist.do", r => crbt.RecommendList());
            Map(app, "/android/crbt/queryplaymode/{key}.do", r => crbt.QueryPlayMode(Value(r, "key")));
            Map(app, "/android/crbt/setplaymode/{key}/{mode}.do", r => crbt.SetPlayMode(Value(r, "key"), Value(r, "mode")));
            Map(app, "/android/crbt/getdefaultring/{key}.do", r => crbt.GetDefaultRing(Value(r, "key")));
            Map(app, "/android/crbt/setdefaultring/{key}/{id}.do", r => crbt.SetDefaultRing(Value(r, "key"), Value(r, "id")));
            Map(app, "/android/crbt/delring/{key}/{id}.do", r => crbt.DelRing(Value(r, "key"), Value(r, "id")));
            Map(app, "/android/crbt/buyring/{key}/{id}.do", r => crbt.BuyRing(Value(r, "key"), Value(r, "id")));
            Map(app, "/android/crbt/userringboxlist/{key}/{box}.do", r => crbt.RingBoxList(Value(r, "key"), Value(r, "box")));
            return app;
        }

        private static void Map(WebApplication app, string pattern, Func<HttpRequest, string> answer)
        {
            app.MapGet(pattern, (HttpRequest request) => Results.Text(answer(request), "text/plain; charset=utf-8"));
        }

        private static string Value(HttpRequest request, string name)
        {
            return (string)request.RouteValues[name];
        }
    }
}
