// Replaces the CRBT (ring-back tone) service that the app calls: subscribers, check codes sent by SMS,
// session keys, ring libraries, default rings, play modes and music boxes, in memory, seeded from
// crbt-data.json. Every answer is worked out from the request and this state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CrbtServer
{
    public class CrbtService
    {
        private class Subscriber
        {
            public bool CrbtOpen;
            public List<string> Library = new List<string>();
            public string DefaultRing;
            public string PlayMode = "1";
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private const string NoSession = "{\"errorcode\":\"-1\",\"errormessage\":\"会话已失效\"}";

        private readonly object gate = new object();
        private readonly List<string> telecomSegments;
        private readonly Dictionary<string, JsonObject> catalogue;
        private readonly List<string> recommended;
        private readonly Dictionary<string, Subscriber> subscribers = new Dictionary<string, Subscriber>();
        private readonly Dictionary<string, string> testPhones;
        private readonly Dictionary<string, string> checkCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        /// <summary>Every SMS sent: "SMS to phone: text".</summary>
        public List<string> Outbox { get; } = new List<string>();

        public CrbtService(string dataFile)
        {
            JsonNode data = JsonNode.Parse(File.ReadAllText(dataFile));
            telecomSegments = data["telecomSegments"].AsArray().Select(n => (string)n).ToList();
            catalogue = data["catalogue"].AsArray().Select(n => n.AsObject()).ToDictionary(o => (string)o["crbtProId"]);
            recommended = data["recommended"].AsArray().Select(n => (string)n).ToList();
            testPhones = data["testPhones"].AsArray().ToDictionary(n => (string)n["phone"], n => (string)n["validdate"]);
            foreach (JsonNode s in data["subscribers"].AsArray())
            {
                subscribers[(string)s["phone"]] = new Subscriber
                {
                    CrbtOpen = (bool)s["crbtOpen"],
                    Library = s["library"].AsArray().Select(n => (string)n).ToList(),
                    DefaultRing = (string)s["defaultRing"],
                    PlayMode = (string)s["playMode"]
                };
            }
        }

        private bool IsTelecom(string phone)
        {
            return phone.Length == 11 && phone.All(char.IsDigit) && telecomSegments.Any(phone.StartsWith);
        }

        private void Sms(string phone, string text)
        {
            string line = "SMS to " + phone + ": " + text;
            Outbox.Add(line);
            Console.WriteLine(line);
        }

        public string IsCdmaPhoneNum(string phone)
        {
            lock (gate)
            {
                Subscriber s;
                if (subscribers.TryGetValue(phone, out s) && s.CrbtOpen) return "1";
                return IsTelecom(phone) ? "0" : "-1";
            }
        }

        public string GetCheckCode(string phone)
        {
            lock (gate)
            {
                if (!IsTelecom(phone)) return "false";
                string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                checkCodes[phone] = code;
                Sms(phone, "您的验证码是" + code + "，请在手机铃声中输入完成注册。");
                return "true";
            }
        }

        public string RecognizeUser(string phone, string code)
        {
            lock (gate)
            {
                string sent;
                if (!checkCodes.TryGetValue(phone, out sent)) return "{\"errorcode\":\"-1\"}";
                if (sent != code) return "{\"errorcode\":\"-2\"}";
                checkCodes.Remove(phone);
                return SignIn(phone);
            }
        }

        /// <summary>Sign-in with the MD5 of the mix of phone and random that the app makes (App.getMd5).</summary>
        public string RecognizeUser(string phone, string random, string md5)
        {
            lock (gate)
            {
                if (!IsTelecom(phone) || !random.All(char.IsDigit)) return "{\"errorcode\":\"-1\"}";
                StringBuilder mix = new StringBuilder();
                string rest = phone;
                foreach (char c in random)
                {
                    int n = c - '0';
                    mix.Append(n);
                    if (rest.Length > n)
                    {
                        mix.Append(rest.Substring(0, n));
                        rest = rest.Substring(n);
                    }
                    else
                    {
                        mix.Append(rest);
                        break;
                    }
                }
                string expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(mix.ToString()))).ToLowerInvariant();
                return expected == md5 ? SignIn(phone) : "{\"errorcode\":\"-2\"}";
            }
        }

        private string SignIn(string phone)
        {
            Subscriber s;
            if (!subscribers.TryGetValue(phone, out s)) subscribers[phone] = s = new Subscriber();
            string key = Guid.NewGuid().ToString("N");
            sessions[key] = phone;
            JsonObject answer = new JsonObject { ["sessionkey"] = key, ["iscrbtuser"] = s.CrbtOpen ? "true" : "false" };
            if (testPhones.ContainsKey(phone)) answer["validdate"] = testPhones[phone];
            return answer.ToJsonString(Json);
        }

        private Subscriber Session(string key, out string phone)
        {
            return sessions.TryGetValue(key, out phone) ? subscribers[phone] : null;
        }

        private JsonObject Item(string id, bool withAddress = true)
        {
            JsonObject ring = catalogue[id];
            JsonObject item = new JsonObject
            {
                ["crbtProId"] = id, ["songName"] = (string)ring["songName"], ["singerName"] = (string)ring["singerName"],
                ["singer"] = (string)ring["singerName"], ["price"] = (string)ring["price"], ["valiDate"] = (string)ring["valiDate"]
            };
            if (ring["address"] != null || withAddress) item["address"] = (string)ring["address"] ?? "";
            return item;
        }

        private string List(IEnumerable<string> ids)
        {
            return new JsonArray(ids.Select(id => (JsonNode)Item(id)).ToArray()).ToJsonString(Json);
        }

        public string OpenCrbt(string key)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                if (s == null) return NoSession;
                s.CrbtOpen = true;
                Sms(phone, "您的彩铃服务已开通，欢迎使用手机铃声订购彩铃。");
                return "0";
            }
        }

        public string UserRingList(string key)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                return s == null ? "[" + NoSession + "]" : List(s.Library);
            }
        }

        public string RecommendList()
        {
            lock (gate) return List(recommended);
        }

        public string RingBoxList(string key, string boxId)
        {
            lock (gate)
            {
                string phone;
                if (Session(key, out phone) == null) return "[" + NoSession + "]";
                JsonObject box;
                if (!catalogue.TryGetValue(boxId, out box) || box["rings"] == null) return "[{\"errorcode\":\"-2\",\"errormessage\":\"音乐盒不存在\"}]";
                return List(box["rings"].AsArray().Select(n => (string)n));
            }
        }

        public string QueryPlayMode(string key)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                return s == null ? NoSession : new JsonObject { ["playMode"] = s.PlayMode }.ToJsonString(Json);
            }
        }

        public string SetPlayMode(string key, string mode)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                if (s == null) return NoSession;
                if (mode != "1" && mode != "2") return "{\"result\":\"0\"}";
                s.PlayMode = mode;
                return "{\"result\":\"1\"}";
            }
        }

        public string GetDefaultRing(string key)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                if (s == null) return NoSession;
                if (s.DefaultRing == null) return "{\"errorcode\":\"-2\",\"errormessage\":\"没有默认铃音\"}";
                return Item(s.DefaultRing, false).ToJsonString(Json);
            }
        }

        public string SetDefaultRing(string key, string id)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                if (s == null) return NoSession;
                if (!s.Library.Contains(id)) return "-2";
                s.DefaultRing = id;
                return "0";
            }
        }

        public string DelRing(string key, string id)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                if (s == null) return NoSession;
                if (!s.Library.Contains(id)) return "-2";
                if (s.DefaultRing == id) return "-3";
                s.Library.Remove(id);
                return "0";
            }
        }

        public string BuyRing(string key, string id)
        {
            lock (gate)
            {
                string phone;
                Subscriber s = Session(key, out phone);
                if (s == null) return NoSession;
                if (!catalogue.ContainsKey(id)) return "-2";
                if (s.Library.Contains(id)) return "-3";
                s.Library.Insert(0, id);
                return "0";
            }
        }

        /// <summary>The ids in a subscriber's library, and the default ring and play mode, for tests.</summary>
        public string[] Library(string phone) { lock (gate) return subscribers[phone].Library.ToArray(); }
        public string DefaultRing(string phone) { lock (gate) return subscribers[phone].DefaultRing; }
        public string PlayMode(string phone) { lock (gate) return subscribers[phone].PlayMode; }
        public bool IsOpen(string phone) { lock (gate) return subscribers.ContainsKey(phone) && subscribers[phone].CrbtOpen; }
    }
}
