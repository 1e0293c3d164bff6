// Stand-in for the competition's scoring server: HTTP with JSON bodies on 127.0.0.1, as
// JudgeClient speaks it. It hands out the competition, the current competitor and the alerts,
// takes every judge's values and prints one line for each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelreLin.Judge.ScoringServer
{
    public class Server
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _password;
        readonly TextWriter _log;
        readonly List<int[]> _alerts = new List<int[]>();
        JObject _competition;
        JToken _competitor;

        public Server(int port, string password, string competitionFile, TextWriter log)
        {
            _password = password ?? "";
            _log = log;
            Load(competitionFile);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "ScoringServer" }.Start();
        }

        public void Stop() => _listener.Close();

        /// <summary>
        /// Reads a competition and stamps it as updated now.
        /// </summary>
        public void Load(string competitionFile)
        {
            var competition = JObject.Parse(File.ReadAllText(competitionFile));
            competition["Updated"] = DateTime.UtcNow;
            lock (_alerts)
            {
                _competition = competition;
                _competitor = null;
            }
            _log.WriteLine($"competition {competition["Id"]}: {competition["Competitors"]?.Count()} competitors, {competition["Rounds"]?.Count()} rounds");
        }

        /// <summary>
        /// Makes the competitor with this bib the one who jumps now.
        /// </summary>
        public void SetCompetitor(string bib)
        {
            lock (_alerts)
                _competitor = _competition["Competitors"]?.FirstOrDefault(x => (string)x["Bib"] == bib)
                    ?? throw new ArgumentException($"No competitor with bib {bib}");
            _log.WriteLine($"now jumping: {Describe(_competitor)}");
        }

        /// <summary>
        /// Rings an alert on the phones of these judges (JudgeType numbers).
        /// </summary>
        public void Alert(int[] judges)
        {
            lock (_alerts) _alerts.Add(judges);
            _log.WriteLine($"alert for judges {string.Join(", ", judges)}");
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    // Stopped.
                    return;
                }

                try
                {
                    var (status, answer) = Answer(context.Request);
                    context.Response.StatusCode = (int)status;
                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body);
                }
                catch (Exception e)
                {
                    _log.WriteLine($"error: {e.Message}");
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                }
                context.Response.Close();
            }
        }

        (HttpStatusCode, object) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.Trim('/');
            lock (_alerts)
            {
                if (request.HttpMethod == "GET")
                {
                    switch (path)
                    {
                        case "status":
                            return (HttpStatusCode.OK, new { Competitor = _competitor, AlertCount = _alerts.Count });
                        case "competition":
                            return (HttpStatusCode.OK, _competition);
                        case "alerts":
                            return (HttpStatusCode.OK, _alerts.Skip(int.Parse(request.QueryString["after"] ?? "0")));
                    }
                    return (HttpStatusCode.NotFound, null);
                }

                var values = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                switch (path)
                {
                    case "style":
                    case "distance":
                    case "speed":
                    case "landing":
                        _log.WriteLine($"{path}: {Describe(_competitor)}: {Fields(values)}");
                        return (HttpStatusCode.OK, null);
                    case "equipmentcontrol":
                    case "measurements":
                        if ((string)values["Password"] != _password)
                        {
                            _log.WriteLine($"{path}: wrong password");
                            return (HttpStatusCode.Unauthorized, null);
                        }
                        foreach (JObject item in values["Items"])
                            _log.WriteLine($"{path}: {Describe(item["Competitor"])}: {Fields(item)}");
                        return (HttpStatusCode.OK, null);
                }
                return (HttpStatusCode.NotFound, null);
            }
        }

        static string Describe(JToken competitor) =>
            competitor == null || competitor.Type == JTokenType.Null ? "no competitor" : $"{competitor["Bib"]} {competitor["Name"]}";

        /// <summary>
        /// "Flight 1.5, Landing 2"; a round by its name, and no competitor, password, sent flag or empty field.
        /// </summary>
        static string Fields(JObject values) => string.Join(", ", values.Properties()
            .Where(x => x.Name != "Competitor" && x.Name != "Password" && x.Name != "Sent" && x.Value.Type != JTokenType.Null && x.Value.ToString() != "")
            .Select(x => $"{x.Name} {(x.Value.Type == JTokenType.Object ? x.Value["Name"] : x.Value)}"));
    }
}
