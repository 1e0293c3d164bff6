// Stand-in for the Android device: the head's start, on the console.
using System;
using Serilog;

namespace SelreLin.Judge.AndroidHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var propertiesFile = "judge-properties.json";
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == "--properties") propertiesFile = args[i + 1];

            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

            var device = new StandInDevice(propertiesFile, Console.In, Console.Out);
            device.Start();
            Console.WriteLine(StandInDevice.Usage);
            Console.Write(device.Screen());

            while (device.Execute(Console.ReadLine()))
            {
            }
        }
    }
}
