using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace SelreLin.Judge.Net
{
    /// <summary>
    /// Talks to the competition's scoring server at "host[:port]" (port 8001 when none is given)
    /// over HTTP with JSON bodies. Each call is synchronous and throws when the server can't be
    /// reached or refuses. Meanwhile the client asks the server at Address for news once a second
    /// and raises its events on the main thread.
    /// </summary>
    public class JudgeClient
    {
        const int DefaultPort = 8001;
        static readonly TimeSpan ListenInterval = TimeSpan.FromSeconds(1);

        readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        public JudgeClient(string address)
        {
            Address = address;
            new Thread(Listen) { IsBackground = true, Name = "JudgeClient" }.Start();
        }

        /// <summary>
        /// The server that the events come from; null or empty means none.
        /// </summary>
        public string Address { get; set; }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<CompetitorChangedEventArgs> CompetitorChanged;
        public event EventHandler<AlertEventArgs> ReceivedAlert;

        public JudgeStatus GetStatus(string address) => Call<JudgeStatus>(address, HttpMethod.Get, "status");

        public JudgeCompetition GetCompetition(string address) => Call<JudgeCompetition>(address, HttpMethod.Get, "competition");

        public void SendStyle(string address, char styleChar, decimal total, decimal flight, decimal landing, decimal outrun)
        {
            Call<object>(address, HttpMethod.Post, "style", new { Judge = styleChar.ToString(), Total = total, Flight = flight, Landing = landing, Outrun = outrun });
        }

        public void SendDistance(string address, decimal distance) => Call<object>(address, HttpMethod.Post, "distance", new { Distance = distance });

        public void SendSpeed(string address, decimal speed) => Call<object>(address, HttpMethod.Post, "speed", new { Speed = speed });

        public void SendLanding(string address, int landing) => Call<object>(address, HttpMethod.Post, "landing", new { Landing = landing });

        public void SendEquipmentControl(string address, string password, EquipmentControlItem[] items)
        {
            Call<object>(address, HttpMethod.Post, "equipmentcontrol", new { Password = password, Items = items });
        }

        public void SendMeasurements(string address, string password, MeasurementsItem[] items)
        {
            Call<object>(address, HttpMethod.Post, "measurements", new { Password = password, Items = items });
        }

        /// <summary>
        /// "judge.local" gives http://judge.local:8001/, "judge.local:9000" keeps its port.
        /// </summary>
        static Uri GetBaseUri(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("No server address");

            return new Uri($"http://{(address.Contains(":") ? address : $"{address}:{DefaultPort}")}/");
        }

        T Call<T>(string address, HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, new Uri(GetBaseUri(address), path));
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            using (var response = _http.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized) throw new AuthFailedException();
                response.EnsureSuccessStatusCode();

                var json = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                return JsonConvert.DeserializeObject<T>(json);
            }
        }

        /// <summary>
        /// Connected when the server answers after it did not, Disconnected when it stops
        /// answering or the address changes; CompetitorChanged and ReceivedAlert for what changed
        /// on the server since the previous answer.
        /// </summary>
        void Listen()
        {
            string address = null;
            var connected = false;
            string bib = null;
            var alertCount = 0;

            while (true)
            {
                Thread.Sleep(ListenInterval);

                if (Address != address)
                {
                    address = Address;
                    if (connected) Raise(() => Disconnected?.Invoke(this, EventArgs.Empty));
                    connected = false;
                }

                try
                {
                    var status = GetStatus(address);

                    if (!connected)
                    {
                        connected = true;
                        bib = status.Bib;
                        alertCount = status.AlertCount;
                        Raise(() => Connected?.Invoke(this, EventArgs.Empty));
                    }
                    else
                    {
                        if (status.Bib != bib)
                        {
                            bib = status.Bib;
                            Raise(() => CompetitorChanged?.Invoke(this, new CompetitorChangedEventArgs(status.Competitor)));
                        }

                        if (status.AlertCount > alertCount)
                        {
                            foreach (var judges in Call<List<int[]>>(address, HttpMethod.Get, $"alerts?after={alertCount}"))
                                Raise(() => ReceivedAlert?.Invoke(this, new AlertEventArgs(judges)));
                            alertCount = status.AlertCount;
                        }
                    }
                }
                catch
                {
                    if (connected) Raise(() => Disconnected?.Invoke(this, EventArgs.Empty));
                    connected = false;
                }
            }
        }

        static void Raise(Action action) => Device.BeginInvokeOnMainThread(action);
    }

    /// <summary>
    /// What the server is at: the current competitor and how many alerts it has rung.
    /// </summary>
    public class JudgeStatus
    {
        public JudgeCompetitor Competitor { get; set; }
        public int AlertCount { get; set; }

        [JsonIgnore]
        public string Bib => Competitor?.Bib;
    }

    public class CompetitorChangedEventArgs : EventArgs
    {
        public CompetitorChangedEventArgs(JudgeCompetitor competitor)
        {
            Competitor = competitor;
        }

        public JudgeCompetitor Competitor { get; }
    }

    public class AlertEventArgs : EventArgs
    {
        public AlertEventArgs(int[] judges)
        {
            Judges = judges;
        }

        /// <summary>
        /// The JudgeType numbers of the judges the alert is for.
        /// </summary>
        public int[] Judges { get; }
    }

    /// <summary>
    /// The server refused the password.
    /// </summary>
    public class AuthFailedException : Exception
    {
        public AuthFailedException() : base("Invalid password")
        {
        }
    }
}
