/*
 * MainVM is the view model for a judge's scoring screen. It keeps the judge's panel choice and
 * settings in the application's persisted property store. It collects score input (style
 * deductions, distance, speed, landing, equipment control and measurement records) and sends it
 * through a JudgeClient to the address the user typed. The constructor loads settings before it
 * creates the client, so the client starts with the restored address; later address changes are
 * pushed into it. Client events update the connection flag and current bib and can start an
 * audible alert that a timer switches off. Equipment control and measurement items are also kept
 * locally as JSON lists and marked sent only after the client call returns.
 */
using SelreLin.Judge.Net;
using Newtonsoft.Json;
using Plugin.SimpleAudioPlayer;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Resources = SelreLin.AppResources.Resources;

namespace SelreLin.Judge.ViewModel
{
    /// <summary>
    /// Holds both the persisted settings and the transient input of one judge device; every dialog
    /// it shows goes through the view-supplied DisplayAlert.
    /// </summary>
    public class MainVM : ViewModelBase
    {
        /// <summary>
        /// LoadSettings compares this with TotalDays since the last update prompt using "greater
        /// than", so 30.5 days shows the prompt again and exactly 30 does not.
        /// </summary>
        const int PopupIntervalDays = 30;
        /// <summary>
        /// Port falls back to this when AddressString contains no colon.
        /// </summary>
        const int DEFAULT_PORT = 8001;
        /// <summary>
        /// LoadCompetition restores a stored competition only while its Updated time is under this
        /// many hours before DateTime.UtcNow, e.g. 11.9 hours is kept and 12 is not.
        /// </summary>
        const int _competitionExpiration = 12; // hours

        /// <summary>
        /// PanelIndex indexes this array, so its order must match the ten labels in PanelTypes. The
        /// first five entries are the style judges, which ShowStyle relies on through PanelIndex
        /// &lt; 5. The PanelIndex setter also uses this array's length as its valid range.
        /// </summary>
        readonly JudgeType[] _judgeNumMap = new[] { JudgeType.StyleA, JudgeType.StyleB, JudgeType.StyleC, JudgeType.StyleD, JudgeType.StyleE, JudgeType.Landing, JudgeType.Distance, JudgeType.Speed, JudgeType.EquipmentControl, JudgeType.Measurements, };
        readonly JudgeClient _client;
        /// <summary>
        /// Turns EnableAlert off 5000 ms after its last restart; setting EnableAlert to true
        /// restarts it.
        /// </summary>
        readonly Timer _alertTimer;
        readonly ISimpleAudioPlayer _alertPlayer;
        /// <summary>
        /// Decided once in LoadSettings and read only by OnStart.
        /// </summary>
        bool _showStartupPopup;

        /// <summary>
        /// Must be assigned by the view before any command that shows a dialog runs, because Alert
        /// invokes it without a null check.
        /// </summary>
        public DisplayAlertDelegate DisplayAlert;

        public MainVM()
        {
            // Each command wraps one private method; the generic AsyncCommand variants receive
            // their argument from the binding (a sendAll flag or a single item).
            ClearCommand = new Command(ClearSelected);
            SendCommand = new AsyncCommand(Send);
            SaveCommand = new AsyncCommand(Save);
            UpdateCompetitionCommand = new AsyncCommand(UpdateCompetition);
            SendEquipmentControlListCommand = new AsyncCommand<bool>(SendEquipmentControlList);
            SendEquipmentControlItemCommand = new AsyncCommand<EquipmentControlItem>(SendEquipmentControlItem);
            SendMeasurementsListCommand = new AsyncCommand<bool>(SendMeasurementsList);
            SendMeasurementsItemCommand = new AsyncCommand<MeasurementsItem>(SendMeasurementsItem);
            UpdateAppCommand = new AsyncCommand(UpdateApp);
            // MeasurementsItem and both collections must exist before LoadSettings runs.
            // LoadSettings writes MeasuredBy into the item, and setting Competition refills the
            // collections.
            EquipmentControlItem = new EquipmentControlItem();
            MeasurementsItem = new MeasurementsItem();
            CompetitorItems = new ObservableCollection<JudgeCompetitor>();
            RoundItems = new ObservableCollection<JudgeRound>();
            // Runs before _client exists. The AddressString setter therefore only stores the
            // value, and the client is then built with the restored address on the next line.
            LoadSettings();
            _client = new JudgeClient(AddressString);
            _client.Connected += Listener_Connected;
            _client.Disconnected += Listener_Disconnected;
            _client.ReceivedAlert += Listener_ReceivedAlert;
            _client.CompetitorChanged += Listener_CompetitorChanged;
            // A System.Timers.Timer raises Elapsed on a pool thread, so EnableAlert is set off the
            // UI thread there. Extra elapses after the first only write false again, which the
            // setter ignores.
            _alertTimer = new Timer(5000);
            _alertTimer.Elapsed += (s, e) => EnableAlert = false;
            _alertPlayer = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            // The alert sound is an embedded mp3 in the AppResources assembly, loaded once here
            // and replayed by Listener_ReceivedAlert.
            var stream = typeof(AppResources.Resources).GetTypeInfo().Assembly.GetManifestResourceStream("SelreLin.AppResources.Alert.mp3");
            _alertPlayer.Load(stream);
        }

        /// <summary>
        /// Raised by the ClearOnNext setter on every change in either direction.
        /// </summary>
        public event EventHandler ClearOnNextChanged;
        /// <summary>
        /// Raised by ClearSelected after the numeric inputs are zeroed, so the view can reset the
        /// controls it owns.
        /// </summary>
        public event EventHandler Clear;
        /// <summary>
        /// Raised by UpdateCompetition after the new competition and the restored round are in
        /// place.
        /// </summary>
        public event EventHandler UpdatedCompetition;

        #region Commands
        public ICommand ClearCommand { get; }
        public ICommand SendCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand UpdateCompetitionCommand { get; }
        public ICommand SendEquipmentControlListCommand { get; }
        public ICommand SendEquipmentControlItemCommand { get; }
        public ICommand SendMeasurementsListCommand { get; }
        public ICommand SendMeasurementsItemCommand { get; }
        public ICommand UpdateAppCommand { get; }
        #endregion Commands

        #region Panel props
        public ICollection<string> PanelTypes
        {
            // A new array is built on each get. The five letters are the style panels and the rest
            // are localized labels, in the same order as _judgeNumMap.
            get => new[] { "A", "B", "C", "D", "E", Resources.Landing, Resources.Distance, Resources.Speed, Resources.Equipment, Resources.BodyMeasurements };
        }

        public string SelectedPanelType
        {
            // The PanelIndex setter keeps the index inside the array, so ElementAtOrDefault does
            // not reach its null default in practice.
            get => PanelTypes.ElementAtOrDefault(PanelIndex);
        }

        public JudgeType SelectedJudge
        {
            get => _judgeNumMap.ElementAtOrDefault(PanelIndex);
        }

        public bool ShowDistance { get => SelectedJudge == JudgeType.Distance; }
        public bool ShowSpeed { get => SelectedJudge == JudgeType.Speed; }
        /// <summary>
        /// Tested by index rather than by judge type, so it covers the first five entries of
        /// _judgeNumMap (StyleA to StyleE).
        /// </summary>
        public bool ShowStyle { get => PanelIndex < 5; }
        public bool ShowLanding { get => SelectedJudge == JudgeType.Landing; }
        public bool ShowEquipmentControl { get => SelectedJudge == JudgeType.EquipmentControl; }
        public bool ShowMeasurements { get => SelectedJudge == JudgeType.Measurements; }
        /// <summary>
        /// Only the equipment control and measurements panels keep a local list that can be saved
        /// without sending.
        /// </summary>
        public bool CanSave { get => ShowEquipmentControl || ShowMeasurements; }
        #endregion Panel props

        public string SendText
        {
            // Flips to the resend label once Sent is true; the Sent setter raises the change for
            // this property.
            get => Sent ? Resources.Resend : Resources.Send;
        }

        public string SaveText
        {
            get => Saved ? Resources.Saved : Resources.Save;
        }

        /// <summary>
        /// Sum of the three style deduction parts. Send rejects style totals above 20, e.g. 8 + 7 +
        /// 6 = 21 is refused while 8 + 7 + 5 = 20 is sent.
        /// </summary>
        public decimal TotalPoints
        {
            get => FlightPoints + LandingPoints + OutrunPoints;
        }

        public EquipmentControlItem EquipmentControlItem { get; set; }
        public EquipmentControlList EquipmentControlList { get; private set; }
        public MeasurementsItem MeasurementsItem { get; set; }
        public MeasurementsList MeasurementsList { get; private set; }

        public ObservableCollection<JudgeCompetitor> CompetitorItems { get; }
        public ObservableCollection<JudgeRound> RoundItems { get; }

        JudgeCompetition _competition;
        /// <summary>
        /// The setter refills the existing collections instead of replacing them, so bindings keep
        /// the same collection objects, and it persists the new value through SaveCompetition.
        /// </summary>
        public JudgeCompetition Competition
        {
            get => _competition;
            private set
            {
                if (value != _competition)
                {
                    _competition = value;
                    SetPropertyChanged(nameof(Competition));
                    CompetitorItems.Clear();
                    RoundItems.Clear();
                    foreach (var competitor in value?.Competitors) CompetitorItems.Add(competitor);
                    foreach (var round in value?.Rounds) RoundItems.Add(round);
                    SaveCompetition(value);
                }
            }
        }

        string _currentBib;
        public string CurrentBib
        {
            get => _currentBib;
            set
            {
                if (value != _currentBib)
                {
                    _currentBib = value;
                    SetPropertyChanged(nameof(CurrentBib));
                    SetPropertyChanged(nameof(ShowCurrentBib));
                }
            }
        }

        public bool ShowCurrentBib
        {
            // Both the ShowBib and CurrentBib setters raise a change for this property, because it
            // depends on both.
            get => ShowBib && !string.IsNullOrEmpty(CurrentBib);
        }

        bool _connected;
        public bool Connected
        {
            get => _connected;
            set
            {
                if (value != _connected)
                {
                    _connected = value;
                    SetPropertyChanged(nameof(Connected));
                }
            }
        }

        bool _clearOnNext;
        /// <summary>
        /// True after a successful send or save, marking the current input as done. Setting it back
        /// to false also resets Sent and Saved, so the buttons show their plain Send and Save
        /// labels again.
        /// </summary>
        public bool ClearOnNext
        {
            get => _clearOnNext;
            set
            {
                if (value != _clearOnNext)
                {
                    _clearOnNext = value;
                    SetPropertyChanged(nameof(ClearOnNext));

                    // Only the false direction resets the flags; Send and Save set Sent or Saved
                    // before they set this to true.
                    if (!value)
                    {
                        Sent = false;
                        Saved = false;
                    }

                    ClearOnNextChanged?.Invoke(this, null);
                }
            }
        }

        bool _sent;
        public bool Sent
        {
            get => _sent;
            set
            {
                if (value != _sent)
                {
                    _sent = value;
                    SetPropertyChanged(nameof(Sent));
                    SetPropertyChanged(nameof(SendText));
                }
            }
        }

        bool _saved;
        public bool Saved
        {
            get => _saved;
            set
            {
                if (value != _saved)
                {
                    _saved = value;
                    SetPropertyChanged(nameof(Saved));
                    SetPropertyChanged(nameof(SaveText));
                }
            }
        }

        decimal _distance;
        public decimal Distance
        {
            get => _distance;
            set
            {
                if (value != _distance)
                {
                    _distance = value;
                    SetPropertyChanged(nameof(Distance));
                }
            }
        }

        decimal _speed;
        public decimal Speed
        {
            get => _speed;
            set
            {
                if (value != _speed)
                {
                    _speed = value;
                    SetPropertyChanged(nameof(Speed));
                }
            }
        }

        decimal _flightPoints;
        public decimal FlightPoints
        {
            get => _flightPoints;
            set
            {
                if (value != _flightPoints)
                {
                    _flightPoints = value;
                    SetPropertyChanged(nameof(FlightPoints));
                }
            }
        }

        decimal _landingPoints;
        public decimal LandingPoints
        {
            get => _landingPoints;
            set
            {
                if (value != _landingPoints)
                {
                    _landingPoints = value;
                    SetPropertyChanged(nameof(LandingPoints));
                }
            }
        }

        decimal _outrunPoints;
        public decimal OutrunPoints
        {
            get => _outrunPoints;
            set
            {
                if (value != _outrunPoints)
                {
                    _outrunPoints = value;
                    SetPropertyChanged(nameof(OutrunPoints));
                }
            }
        }

        int _landingValue;
        public int LandingValue
        {
            get => _landingValue;
            set
            {
                if (value != _landingValue)
                {
                    _landingValue = value;
                    SetPropertyChanged(nameof(LandingValue));
                }
            }
        }

        int _panelIndex;
        public int PanelIndex
        {
            get => _panelIndex;
            set
            {
                // Out-of-range values are forced to 0, e.g. -1 or 10 (the array has ten entries, 0
                // to 9) both select the first style panel. The same check protects values read
                // back from storage.
                if (value < 0 || value >= _judgeNumMap.Length) value = 0;

                if (value != _panelIndex)
                {
                    _panelIndex = value;

                    // Stored under "Panel" so LoadSettings can restore it. SavePropertiesAsync is
                    // started but not awaited.
                    Xamarin.Forms.Application.Current.Properties["Panel"] = value;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    // A panel switch drops the sent/saved state of the previous panel's input.
                    ClearOnNext = false;

                    SetPropertyChanged(nameof(PanelIndex));
                    // Every property derived from PanelIndex is notified, so a new derived Show
                    // property needs its own line here.
                    OnPropertyChanged(nameof(SelectedPanelType));
                    OnPropertyChanged(nameof(ShowDistance));
                    OnPropertyChanged(nameof(ShowSpeed));
                    OnPropertyChanged(nameof(ShowStyle));
                    OnPropertyChanged(nameof(ShowLanding));
                    OnPropertyChanged(nameof(ShowEquipmentControl));
                    OnPropertyChanged(nameof(ShowMeasurements));
                    OnPropertyChanged(nameof(CanSave));
                }
            }
        }

        string _addressString;
        /// <summary>
        /// Holds the target as "host" or "host:port", which Host and Port split at the first colon.
        /// The value is persisted and pushed into the client.
        /// </summary>
        public string AddressString
        {
            get => _addressString;
            set
            {
                if (value != _addressString)
                {
                    _addressString = value;

                    Xamarin.Forms.Application.Current.Properties["Address"] = value;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    SetPropertyChanged(nameof(AddressString));

                    // _client is still null while the constructor's LoadSettings runs.
                    if (_client != null) _client.Address = AddressString;
                }
            }
        }

        string _password;
        /// <summary>
        /// Persisted in the property store and passed only with equipment control and measurement
        /// sends.
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                if (value != _password)
                {
                    _password = value;

                    Xamarin.Forms.Application.Current.Properties["Password"] = value;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    SetPropertyChanged(nameof(Password));
                }
            }
        }

        bool _showBib;
        public bool ShowBib
        {
            get => _showBib;
            set
            {
                if (value != _showBib)
                {
                    _showBib = value;

                    Xamarin.Forms.Application.Current.Properties["ShowBib"] = value;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    SetPropertyChanged(nameof(ShowBib));
                    SetPropertyChanged(nameof(ShowCurrentBib));
                }
            }
        }

        bool _limitDeductions;
        public bool LimitDeductions
        {
            get => _limitDeductions;
            set
            {
                if (value != _limitDeductions)
                {
                    _limitDeductions = value;

                    Xamarin.Forms.Application.Current.Properties["LimitDeductions"] = value;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    SetPropertyChanged(nameof(LimitDeductions));
                }
            }
        }

        bool _enableAlert;
        public bool EnableAlert
        {
            get => _enableAlert;
            set
            {
                if (value != _enableAlert)
                {
                    _enableAlert = value;
                    SetPropertyChanged(nameof(EnableAlert));
                }

                // Runs on every true assignment, even when the value is unchanged, so each new
                // alert extends the 5 s window. A false assignment leaves the timer running.
                if (_enableAlert)
                {
                    _alertTimer.Stop();
                    _alertTimer.Start();
                }
            }
        }

        /// <summary>
        /// Returns the text before the first colon, or the whole string when there is no colon. If
        /// AddressString is null, Split throws and the catch returns an empty string.
        /// </summary>
        public string Host
        {
            get
            {
                try
                {
                    return AddressString.Split(':').FirstOrDefault();
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Returns DEFAULT_PORT when there is no colon, the parsed number when it is positive, and
        /// -1 otherwise. For example, "host" gives 8001, "host:9000" gives 9000, "host:0" gives -1,
        /// and "host:80:1" gives -1 because "80:1" does not parse. A null AddressString is logged
        /// and also gives -1.
        /// </summary>
        public int Port
        {
            get
            {
                try
                {
                    var index = AddressString.IndexOf(':');

                    if (index == -1) return DEFAULT_PORT;

                    if (int.TryParse(AddressString.Substring(index + 1), out int port))
                    {
                        if (port > 0) return port;
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex, "Parse port");
                }
                return -1;
            }
        }

        /// <summary>
        /// Expected to be called by the view once it can show dialogs. The update prompt needs
        /// DisplayAlert, which is not yet set while the constructor runs.
        /// </summary>
        public async Task OnStart()
        {
            if (_showStartupPopup) await UpdateApp();
        }

        /// <summary>
        /// Serializes the whole list to JSON under one key. The save is not awaited, and failures
        /// are only logged.
        /// </summary>
        public void SaveEquipmentControlList()
        {
            try
            {
                Xamarin.Forms.Application.Current.Properties["EquipmentControlList"] = JsonConvert.SerializeObject(EquipmentControlList);
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Save equipment control list");
            }
        }

        public void SaveMeasurementsList()
        {
            try
            {
                // MeasuredBy is stored separately so LoadSettings can put it into the fresh
                // MeasurementsItem on the next start.
                Xamarin.Forms.Application.Current.Properties["MeasuredBy"] = MeasurementsItem.MeasuredBy;
                Xamarin.Forms.Application.Current.Properties["MeasurementsList"] = JsonConvert.SerializeObject(MeasurementsList);
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Save measurements list");
            }
        }

        static void SaveCompetition(JudgeCompetition value)
        {
            try
            {
                // A null competition is written as a null entry rather than removing the key.
                Xamarin.Forms.Application.Current.Properties["Competition"] = value == null ? null : JsonConvert.SerializeObject(value);
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Save competition");
            }
        }

        /// <summary>
        /// Keys that are missing keep the field defaults, except ShowBib and LimitDeductions, which
        /// default to true, and the update prompt, which is shown when no timestamp exists. A
        /// stored value of the wrong type gives 0 for Panel and false for the flags. Assignments go
        /// through the setters, so each restored value is written back to the store.
        /// </summary>
        void LoadSettings()
        {
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Address"))
                AddressString = Xamarin.Forms.Application.Current.Properties["Address"] as string;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Panel"))
                PanelIndex = Xamarin.Forms.Application.Current.Properties["Panel"] as int? ?? 0;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Password"))
                Password = Xamarin.Forms.Application.Current.Properties["Password"] as string;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("MeasuredBy"))
                MeasurementsItem.MeasuredBy = Xamarin.Forms.Application.Current.Properties["MeasuredBy"] as string;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("ShowBib"))
                ShowBib = Xamarin.Forms.Application.Current.Properties["ShowBib"] as bool? == true;
            else ShowBib = true;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("LimitDeductions"))
                LimitDeductions = Xamarin.Forms.Application.Current.Properties["LimitDeductions"] as bool? == true;
            else LimitDeductions = true;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("UpdatePopupTime"))
            {
                // The timestamp is written by UpdateApp with the invariant culture. An unparsable
                // value leaves _showStartupPopup false; one 31 days old sets it true, and one 10
                // days old does not.
                if (DateTime.TryParse(Xamarin.Forms.Application.Current.Properties["UpdatePopupTime"] as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out var updatePopupTime))
                    _showStartupPopup = (DateTime.Now - updatePopupTime).TotalDays > PopupIntervalDays;
            }
            else _showStartupPopup = true;

            // The competition and the two lists are restored last, after the scalar settings.
            LoadCompetition();
            LoadEquipmentControlList();
            LoadMeasurementsList();
        }

        /// <summary>
        /// A competition past the expiration stays in storage but is not assigned, so Competition
        /// and both collections stay empty. Updated is compared against UtcNow, so it must be a UTC
        /// time. Parse errors are logged and leave Competition unset.
        /// </summary>
        void LoadCompetition()
        {
            try
            {
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Competition"))
                {
                    var json = Xamarin.Forms.Application.Current.Properties["Competition"] as string;

                    var competition = JsonConvert.DeserializeObject<JudgeCompetition>(json);

                    // Hide old competition
                    if ((DateTime.UtcNow - competition.Updated).TotalHours < _competitionExpiration)
                    {
                        Competition = competition;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Load competition");
            }
        }

        void LoadEquipmentControlList()
        {
            try
            {
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("EquipmentControlList"))
                {
                    var json = Xamarin.Forms.Application.Current.Properties["EquipmentControlList"] as string;
                    EquipmentControlList = JsonConvert.DeserializeObject<EquipmentControlList>(json);
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Load equipment control list");
            }

            // Missing or unreadable storage still leaves an empty list, so Send, Save and
            // UpdateCompetition can use it without null checks.
            if (EquipmentControlList == null) EquipmentControlList = new EquipmentControlList();
        }

        void LoadMeasurementsList()
        {
            try
            {
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("MeasurementsList"))
                {
                    var json = Xamarin.Forms.Application.Current.Properties["MeasurementsList"] as string;
                    MeasurementsList = JsonConvert.DeserializeObject<MeasurementsList>(json);
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Load measurements list");
            }

            // Same fallback as LoadEquipmentControlList: an empty list replaces a missing or
            // corrupt one.
            if (MeasurementsList == null) MeasurementsList = new MeasurementsList();
        }

        /// <summary>
        /// Marks the connection as up and then asks the server for its status to show the current
        /// bib. If the status call fails, the error is only logged and Connected stays true.
        /// </summary>
        void Listener_Connected(object sender, EventArgs e)
        {
            Connected = true;

            try
            {
                var status = _client.GetStatus(AddressString);

                if (status != null) SetCurrentBib(status.Bib);
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Get status");
            }
        }

        void Listener_Disconnected(object sender, EventArgs e)
        {
            Connected = false;
            // A lost connection clears the bib, which also hides it through ShowCurrentBib.
            SetCurrentBib(null);
        }

        void Listener_ReceivedAlert(object sender, AlertEventArgs e)
        {
            try
            {
                // The alert targets judges by the integer value of JudgeType, so it plays only on
                // a device whose selected panel's enum value is in e.Judges.
                if (e.Judges.Contains((int)SelectedJudge))
                {
                    _alertPlayer.Play();
                    EnableAlert = true;
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Play alert");
            }
        }

        void Listener_CompetitorChanged(object sender, CompetitorChangedEventArgs e)
        {
            // Panels that send one value per competitor get their Send button back for the new
            // competitor. Equipment control and measurements panels keep their state.
            if (ShowStyle || ShowSpeed || ShowDistance || ShowLanding) Sent = false;

            // A null competitor clears the bib.
            SetCurrentBib(e.Competitor?.Bib);
        }

        void SetCurrentBib(string bib)
        {
            // Prefixes the bib with the localized short label. Null or empty input stores null,
            // which makes ShowCurrentBib false.
            CurrentBib = string.IsNullOrEmpty(bib) ? null : $"{Resources.BibShort} {bib}";
        }

        /// <summary>
        /// Zeroes the numeric inputs and clears ClearOnNext, which also resets Sent and Saved.
        /// LandingValue is not reset here.
        /// </summary>
        void ClearSelected()
        {
            Distance = 0;
            Speed = 0;
            FlightPoints = 0;
            LandingPoints = 0;
            OutrunPoints = 0;
            ClearOnNext = false;

            Clear?.Invoke(this, null);
        }

        /// <summary>
        /// Checks run in order: CanSend, the style total limit, then the port, and only then does
        /// it send for the selected panel. Sent and ClearOnNext are set only if every step finishes
        /// without an exception or an early return. An AuthFailedException gets the password
        /// message; any other exception gets the generic send error.
        /// </summary>
        async Task Send()
        {
            // Returns without a dialog, e.g. on the landing panel with no landing value chosen.
            if (!CanSend()) return;

            // Sending dismisses any active alert indicator.
            EnableAlert = false;

            if (ShowStyle && TotalPoints > 20)
            {
                await Alert(Resources.Error, Resources.MsgDeductionTooHigh, "OK");
                return;
            }

            if (Port <= 0)
            {
                await Alert(Resources.Error, Resources.MsgInvalidAddress, "OK");
                return;
            }

            try
            {
                if (ShowStyle)
                {
                    // The style letter is the last character of the enum name, lower-cased, e.g.
                    // StyleC gives 'c'.
                    var styleChar = SelectedJudge.ToString().ToLowerInvariant().Last();
                    _client.SendStyle(AddressString, styleChar, TotalPoints, FlightPoints, LandingPoints, OutrunPoints);
                }
                else if (ShowDistance)
                {
                    _client.SendDistance(AddressString, Distance);
                }
                else if (ShowSpeed)
                {
                    _client.SendSpeed(AddressString, Speed);
                }
                else if (ShowLanding)
                {
                    _client.SendLanding(AddressString, LandingValue);
                }
                else if (ShowEquipmentControl)
                {
                    // The item is stored locally before it is sent, so if the send throws it
                    // remains in the list and can be sent again through the list commands.
                    if (!await CheckEquipmentControl()) return;

                    var equipmentControl = EquipmentControlList.AddItem(EquipmentControlItem);
                    SaveEquipmentControlList();
                    SendEquipmentControlItems(equipmentControl);
                    Saved = true;
                }
                else if (ShowMeasurements)
                {
                    if (!await CheckMeasurements()) return;

                    var measurement = MeasurementsList.AddItem(MeasurementsItem);
                    SaveMeasurementsList();
                    SendMeasurementsItems(measurement);
                    Saved = true;
                }

                // Reached only after the branch for the current panel returned normally.
                Sent = true;
                ClearOnNext = true;
            }
            catch (AuthFailedException)
            {
                await Alert(Resources.MsgSendError, Resources.MsgInvalidPassword, "OK");
            }
            catch
            {
                await Alert(Resources.Error, Resources.MsgSendError, "OK");
            }
        }

        /// <summary>
        /// Stores equipment control or measurement input locally without contacting the server; on
        /// other panels it does nothing.
        /// </summary>
        private async Task Save()
        {
            if (ShowEquipmentControl)
            {
                if (await CheckEquipmentControl())
                {
                    EquipmentControlList.AddItem(EquipmentControlItem);
                    SaveEquipmentControlList();
                    Saved = true;
                    ClearOnNext = true;
                }
            }
            else if (ShowMeasurements)
            {
                if (await CheckMeasurements())
                {
                    MeasurementsList.AddItem(MeasurementsItem);
                    SaveMeasurementsList();
                    Saved = true;
                    ClearOnNext = true;
                }
            }
        }

        /// <summary>
        /// GetItems decides from sendAll which stored items go out. Any failure is reported through
        /// the generic send error.
        /// </summary>
        private async Task SendEquipmentControlList(bool sendAll)
        {
            try
            {
                SendEquipmentControlItems(EquipmentControlList.GetItems(sendAll));
            }
            catch
            {
                await Alert(Resources.Error, Resources.MsgSendError, "OK");
            }
        }

        private async Task SendEquipmentControlItem(EquipmentControlItem item)
        {
            try
            {
                SendEquipmentControlItems(item);
            }
            catch
            {
                await Alert(Resources.Error, Resources.MsgSendError, "OK");
            }
        }

        /// <summary>
        /// Each item is marked unsent before the call and sent after it returns. If the client
        /// throws, the exception goes to the caller and the final save is skipped. The items then
        /// stay unsent in memory while the stored copy remains as it was at the last save.
        /// </summary>
        private void SendEquipmentControlItems(params EquipmentControlItem[] items)
        {
            foreach (var item in items) item.Sent = false;

            _client.SendEquipmentControl(AddressString, Password, items);

            foreach (var item in items) item.Sent = true;

            SaveEquipmentControlList();
        }

        private async Task SendMeasurementsList(bool sendAll)
        {
            try
            {
                SendMeasurementsItems(MeasurementsList.GetItems(sendAll));
            }
            catch
            {
                await Alert(Resources.Error, Resources.MsgSendError, "OK");
            }
        }

        private async Task SendMeasurementsItem(MeasurementsItem item)
        {
            try
            {
                SendMeasurementsItems(item);
            }
            catch
            {
                await Alert(Resources.Error, Resources.MsgSendError, "OK");
            }
        }

        /// <summary>
        /// Same sequence as SendEquipmentControlItems, applied to measurements.
        /// </summary>
        private void SendMeasurementsItems(params MeasurementsItem[] items)
        {
            foreach (var item in items) item.Sent = false;

            _client.SendMeasurements(AddressString, Password, items);

            foreach (var item in items) item.Sent = true;

            SaveMeasurementsList();
        }

        /// <summary>
        /// Checks the competitor before the round and reports only the first missing selection.
        /// </summary>
        private async Task<bool> CheckEquipmentControl()
        {
            if (EquipmentControlItem.Competitor == null)
            {
                await Alert(Resources.Error, Resources.MsgCompetitorNotSelected, "OK");
                return false;
            }
            if (EquipmentControlItem.Round == null)
            {
                await Alert(Resources.Error, Resources.MsgRoundNotSelected, "OK");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the competitor first, then the item's own IsValid rule.
        /// </summary>
        private async Task<bool> CheckMeasurements()
        {
            if (MeasurementsItem.Competitor == null)
            {
                await Alert(Resources.Error, Resources.MsgCompetitorNotSelected, "OK");
                return false;
            }
            if (!MeasurementsItem.IsValid)
            {
                await Alert(Resources.Error, Resources.InvalidValue, "OK");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the landing panel has a precondition: a LandingValue above 0.
        /// </summary>
        bool CanSend()
        {
            if (ShowLanding)
                return LandingValue > 0;

            return true;
        }

        /// <summary>
        /// Fetches the competition from the server and offers to clear the local lists when its Id
        /// differs and either list has entries. It then replaces Competition, which refills the
        /// collections and persists it, and restores the selected round by name. Any exception,
        /// including one from the fetch, shows the connection error.
        /// </summary>
        async Task UpdateCompetition()
        {
            try
            {
                // Captured before Competition is replaced, because the new round objects replace
                // the old ones.
                var prevRound = EquipmentControlItem.Round;
                var newCompetition = _client.GetCompetition(AddressString);

                // True only when the user agreed to clear the lists. If the user declined, the
                // success message is still shown.
                var alerted = false;
                if (Competition != null && Competition.Id != newCompetition.Id)
                {
                    if (EquipmentControlList.Items.Count > 0 || MeasurementsList.Items.Count > 0)
                    {
                        if (await Alert(Resources.NewCompetition, Resources.Clear + "?", Resources.Yes, Resources.No))
                        {
                            EquipmentControlList.Clear();
                            MeasurementsList.Clear();
                            SaveMeasurementsList();
                            SaveEquipmentControlList();
                            alerted = true;
                        }
                    }
                }

                Competition = newCompetition;

                if (prevRound != null)
                {
                    // Rounds are matched by name only; if no round has the same name, the
                    // selection becomes null.
                    EquipmentControlItem.Round = RoundItems?.FirstOrDefault(x => x.Name == prevRound.Name);
                    EquipmentControlItem.SetPropertyChanged(nameof(EquipmentControlItem.Round));
                }

                UpdatedCompetition?.Invoke(this, new EventArgs());

                if (!alerted)
                    await Alert(Resources.Update, Resources.Success, "OK");
            }
            catch
            {
                await Alert(Resources.Error, Resources.MsgConnectionError, "OK");
            }
        }

        /// <summary>
        /// The prompt time is recorded before the dialog, so declining still postpones the startup
        /// prompt for PopupIntervalDays. Save errors are only logged.
        /// </summary>
        async Task UpdateApp()
        {
            try
            {
                Xamarin.Forms.Application.Current.Properties["UpdatePopupTime"] = DateTime.Now.ToString(CultureInfo.InvariantCulture);
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Update time");
            }

            if (!await Alert(Resources.MsgUpdateTitle, Resources.MsgUpdateMessage, Resources.Yes, Resources.No)) return;

            var platform = "";
            var storeUri = "";

            // Chooses the platform name and store link scheme; on any other platform both stay
            // empty.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    platform = "android";
                    storeUri = "market://details?id=APP_PACKAGE_ID";
                    break;
                case Device.iOS:
                    platform = "ios";
                    storeUri = "itms-apps://itunes.apple.com/app/idAPP_STORE_ID";
                    break;
                case Device.UWP:
                    platform = "windows";
                    storeUri = "ms-windows-store://pdp/?productid=STORE_PRODUCT_ID";
                    break;
            }

            try
            {
                // If the store link cannot be opened, a web download page chosen by platform name
                // is opened instead. Launch failures are logged and reported.
                if (await Launcher.CanOpenAsync(storeUri))
                {
                    await Launcher.OpenAsync(storeUri);
                }
                else
                {
                    await Launcher.OpenAsync("https://downloads.example/api/redirect?page=download-app-" + platform);
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Open link");
                await Alert(Resources.Error, Resources.MsgSendError, "OK");
            }
        }

        /// <summary>
        /// Returns DisplayAlert's result. Two-button callers treat true as the accept button, and a
        /// null cancel gives a single-button dialog.
        /// </summary>
        private async Task<bool> Alert(string title, string message, string accept, string cancel = null)
        {
            return await DisplayAlert(title, message, accept, cancel);
        }
    }
}
