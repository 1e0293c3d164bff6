/*
 * Runs the app on a StandInDevice for tests, against a Server listening on a loopback port, with
 * settings written to a properties file in a temporary folder before the app starts. The
 * constructor's order matters. It starts the server, points PropertiesFile.Path into the folder,
 * optionally writes the stored settings, and only then starts the device. Tests find controls by
 * text in the screen dump, whose control lines begin with "[n]", and send tap, type or pick
 * commands by that number. Alert answers flow from a shared queue through AnswerReader. The
 * assembly attribute turns off parallel tests, since the culture, PropertiesFile.Path and the
 * popup stack are set or read through types rather than instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Extensions;
using SelreLin.Judge.AndroidHost;
using SelreLin.Judge.ScoringServer;
using SelreLin.Judge.ViewModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreLin.Judge.Tests
{
    /// <summary>
    /// A phone on the stand-in device, with the stand-in scoring server on a free loopback port.
    /// Settings may be stored before the start, as a phone that was used before has them.
    /// </summary>
    sealed class Phone : IDisposable
    {
        public const string Password = "secret";

        /// <summary>
        /// Each Phone gets its own folder, deleted in Dispose, so stored settings never carry over
        /// from one test to the next.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory("judge").FullName;
        readonly StringWriter _serverLog = new StringWriter();
        /// <summary>
        /// The same queue is handed to every AnswerReader, so answers queued before a restart are
        /// still consumed in order after it.
        /// </summary>
        readonly Queue<string> _answers = new Queue<string>();

        /// <summary>
        /// With panel null nothing is written, so the app starts with no stored settings in its new
        /// folder.
        /// </summary>
        public Phone(int? panel = 0, IDictionary<string, object> settings = null)
        {
            // Texts and numbers compared by the tests then don't depend on the machine's language.
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Port = FreePort();
            // The synchronized wrapper keeps writes from more than one thread from interleaving in
            // the log.
            Server = new Server(Port, Password, CompetitionFile, TextWriter.Synchronized(_serverLog));
            Server.Start();

            // This must be set before Start, because the device is built with this path.
            PropertiesFile.Path = Path.Combine(_folder, "properties.json");
            if (panel != null)
            {
                // Address carries the server's port, so the app talks to this server; an update
                // popup time of now keeps the update prompt away, which is what
                // UpdatePromptReturnsAfterThirtyDays relies on.
                var stored = new Dictionary<string, object>
                {
                    ["Panel"] = panel.Value,
                    ["Address"] = Address,
                    ["Password"] = Password,
                    ["UpdatePopupTime"] = DateTime.Now.ToString(CultureInfo.InvariantCulture),
                };
                // Caller settings replace defaults key by key, e.g. an UpdatePopupTime of 31 days
                // ago.
                foreach (var setting in settings ?? new Dictionary<string, object>()) stored[setting.Key] = setting.Value;
                // Waiting ensures the file is complete before the device reads it.
                new PropertiesFile().SerializePropertiesAsync(stored).Wait();
            }
            Start();
        }

        public static string CompetitionFile => Path.Combine(AppContext.BaseDirectory, "competition.json");

        public int Port { get; }
        public string Address => $"127.0.0.1:{Port}";
        public Server Server { get; }
        public StringWriter Output { get; private set; }
        public StandInDevice Device { get; private set; }
        public MainVM VM => (MainVM)Device.App.MainPage.BindingContext;
        /// <summary>
        /// Accumulates across restarts, unlike Output.
        /// </summary>
        public string Received => _serverLog.ToString();

        /// <summary>
        /// Starts the app again, as after the phone was switched off.
        /// </summary>
        public void Start()
        {
            // A fresh writer on each start, so output from before a restart is not seen.
            Output = new StringWriter();
            Device = new StandInDevice(PropertiesFile.Path, new AnswerReader(_answers), Output);
            Device.Start();
        }

        /// <summary>
        /// Answers for the alerts to come: "accept" or "cancel".
        /// </summary>
        public void Answer(params string[] answers)
        {
            foreach (var answer in answers) _answers.Enqueue(answer);
        }

        public string Screen => Device.Screen();

        /// <summary>
        /// The screen's line of a control: the first (or later) one that holds the text.
        /// </summary>
        public string Line(string text, int occurrence = 0)
        {
            var screen = Screen;
            // Only lines starting with "[" are controls; occurrence skips earlier matches, e.g.
            // Line("Entry", 1) is the second Entry.
            var line = screen.Split('\n').Where(x => x.StartsWith("[") && x.Contains(text)).Skip(occurrence).FirstOrDefault();
            Assert.True(line != null, $"No \"{text}\" on the screen:\n{screen}");
            return line.TrimEnd();
        }

        /// <summary>
        /// "[12] Button \"Send\"" gives 12.
        /// </summary>
        public int Find(string text, int occurrence = 0) => int.Parse(Regex.Match(Line(text, occurrence), @"^\[(\d+)\]").Groups[1].Value);

        /// <summary>
        /// The trailing space keeps "[1] " from matching "[12] ".
        /// </summary>
        public string Control(int number) => Line($"[{number}] ");

        public void Run(string command) => Device.Execute(command);

        public void Tap(string text, int occurrence = 0) => Run($"tap {Find(text, occurrence)}");

        public void Type(string text, string value, int occurrence = 0) => Run($"type {Find(text, occurrence)} {value}");

        public void Pick(string text, int index) => Run($"pick {Find(text)} {index}");

        /// <summary>
        /// Each key is stored as an object with a "Value" field; a missing key yields null.
        /// </summary>
        public JToken Stored(string key) => JObject.Parse(File.ReadAllText(PropertiesFile.Path))[key]?["Value"];

        public static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times at 100 ms, about ten seconds, then checks once more so the
            // assertion reports the final state.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition(), "Waited in vain");
        }

        /// <summary>
        /// The popup stack is reached through its type, so popups left open would still be there in
        /// the next test.
        /// </summary>
        public void Dispose()
        {
            while (NavigationExtension.PopupStack.Count > 0) Run("back");
            Server.Stop();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Port 0 lets the system choose a free port, which is released again for the Server to
        /// bind.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        class AnswerReader : TextReader
        {
            readonly Queue<string> _answers;

            public AnswerReader(Queue<string> answers) => _answers = answers;

            public override string ReadLine() => _answers.Count > 0 ? _answers.Dequeue() : null;
        }
    }
}
