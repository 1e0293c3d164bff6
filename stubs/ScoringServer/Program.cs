// Stand-in for the competition's scoring server: options, then commands typed on its console.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SelreLin.Judge.ScoringServer
{
    public static class Program
    {
        const string Usage = "commands: bib BIB | alert N [N ...] | load FILE | quit";

        public static void Main(string[] args)
        {
            var port = 8001;
            var password = "";
            var competitionFile = Path.Combine(AppContext.BaseDirectory, "competition.json");
            for (var i = 0; i < args.Length - 1; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[i + 1]);
                        break;
                    case "--password":
                        password = args[i + 1];
                        break;
                    case "--competition":
                        competitionFile = args[i + 1];
                        break;
                }
            }

            var server = new Server(port, password, competitionFile, TextWriter.Synchronized(Console.Out));
            server.Start();
            Console.WriteLine($"listening on 127.0.0.1:{port}; {Usage}");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (parts.FirstOrDefault())
                    {
                        case "bib" when parts.Length == 2:
                            server.SetCompetitor(parts[1]);
                            break;
                        case "alert" when parts.Length > 1:
                            server.Alert(parts.Skip(1).Select(int.Parse).ToArray());
                            break;
                        case "load" when parts.Length == 2:
                            server.Load(parts[1]);
                            break;
                        default:
                            Console.WriteLine(Usage);
                            break;
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException || e is JsonException)
                {
                    Console.WriteLine(e.Message);
                }
            }
            server.Stop();
        }
    }
}
