// Stand-in for the Android device's Xamarin.Forms platform: the services Xamarin.Forms asks a
// platform for, with no renderer behind them. Work runs on the calling thread; a lock keeps the
// listener's events and the judge's commands from running at the same time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace SelreLin.Judge.AndroidHost
{
    public class StandInPlatform : IPlatformServices
    {
        /// <summary>
        /// Held while anything runs on the app's "main thread".
        /// </summary>
        public static readonly object MainThread = new object();

        static bool _initialized;

        public static void Init(string propertiesFile)
        {
            PropertiesFile.Path = propertiesFile;
            if (_initialized) return;
            _initialized = true;

            // The head's assembly holds [assembly: Dependency(typeof(Localize))].
            _ = typeof(Droid.Platform.Localize).Assembly;
            Device.PlatformServices = new StandInPlatform();
            Device.Info = new StandInDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlags(new string[0]);
            Ticker.SetDefault(new StandInTicker());
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IDeserializer, PropertiesFile>();
        }

        /// <summary>
        /// Always false in this stub, whereas the Android platform gives true off its UI thread, so
        /// callers never hand work over to another thread.
        /// </summary>
        public bool IsInvokeRequired => false;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            // Runs the action at once on the calling thread, holding MainThread, where Android
            // queues it for its UI thread to run later.
            lock (MainThread) action();
        }

        public Ticker CreateTicker() => new StandInTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 14;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException("No network images on the stand-in device");

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the stand-in device");

        public void OpenUriAction(Uri uri) => Console.WriteLine($"Open {uri}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            // A thread-pool timer stands in for Android's UI-thread handler; each tick runs the
            // callback holding MainThread and stops once it returns false.
            timer = new Timer(_ =>
            {
                bool again;
                lock (MainThread) again = callback();
                if (!again) timer.Dispose();
            }, null, interval, interval);
        }

        public void QuitApplication()
        {
        }

        /// <summary>
        /// A control's size as a renderer would measure it: its requests, else a finger's size.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // No native view is measured here: an unset request gives at most 100 wide and 40
            // high.
            var width = view.WidthRequest >= 0 ? view.WidthRequest : Math.Min(widthConstraint, 100);
            var height = view.HeightRequest >= 0 ? view.HeightRequest : 40;
            return new SizeRequest(new Size(width, height));
        }

        class StandInDeviceInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        /// <summary>
        /// Nothing animates on the stand-in device.
        /// </summary>
        class StandInTicker : Ticker
        {
            protected override void DisableTimer()
            {
            }

            protected override void EnableTimer()
            {
            }
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }

    /// <summary>
    /// Application.Properties kept in a JSON file, each value with its type, so that an int comes
    /// back as an int and a bool as a bool.
    /// </summary>
    public class PropertiesFile : IDeserializer
    {
        public static string Path { get; set; }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(Path))
            {
                foreach (var property in JObject.Parse(File.ReadAllText(Path)).Properties())
                {
                    var type = (string)property.Value["Type"];
                    properties[property.Name] = type == null ? null : property.Value["Value"].ToObject(Type.GetType(type));
                }
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var file = new JObject();
            foreach (var property in properties)
                file[property.Key] = new JObject { ["Type"] = property.Value?.GetType().FullName, ["Value"] = property.Value == null ? null : JToken.FromObject(property.Value) };
            File.WriteAllText(Path, file.ToString(Formatting.Indented));
            return Task.CompletedTask;
        }
    }
}
