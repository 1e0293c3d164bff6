/*
 * Checks the app's rules end to end. Most tests build a Phone on one panel and drive it through
 * screen commands or the MainVM. They then check VM values, screen lines, the device's output or
 * what the server logged. Competitor names such as "1 Anna Berg" come from the competition the
 * server serves. Two tests skip the app: one exercises an AutoSuggestBox with its behavior
 * directly, and one uses a JudgeClient against the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dotMorten.Xamarin.Forms;
using Newtonsoft.Json;
using SelreLin.Judge.Controls;
using SelreLin.Judge.Net;
using Xunit;

namespace SelreLin.Judge.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Rows give competitor, skis, height and the expected minimum weight. At the same height
        /// of 180, Anna Berg without skis gets 60.8 and Eva Moser with 240.8 skis gets 64.
        /// </summary>
        [Theory]
        [InlineData("1 Anna Berg", "", "180", "60.8")]
        [InlineData("3 Eva Moser", "240.8", "180", "64")]
        [InlineData("3 Eva Moser", "150.5", "150", "35.8")]
        [InlineData("3 Eva Moser", "300", "220", "84")]
        public void MinimumWeightComesFromHeightAndSkis(string competitor, string skis, string height, string minimumWeight)
        {
            using var phone = new Phone(panel: 9);
            phone.Tap("Button \"Update\"");
            phone.Type("AutoSuggestBox", competitor);
            phone.Type("Entry", skis);
            // The second Entry is the height.
            phone.Type("Entry", height, 1);

            // The value is the control numbered right after the "Minimum weight" label, and its
            // screen line ends with the quoted text.
            Assert.EndsWith($"\"{minimumWeight}\"", phone.Control(phone.Find("Label \"Minimum weight\"") + 1));
        }

        [Fact]
        public void DistanceNumpadTakesFourDigitsAndOneHalf()
        {
            using var phone = new Phone(panel: 6);
            // After 1, 2, 3, 4 the fifth digit 5 is dropped, ".5" adds a half, and the second ".5"
            // and the 6 change nothing, giving 1234.5.
            foreach (var key in new[] { "1", "2", "3", "4", "5", ".5", ".5", "6" }) phone.Tap($"Button \"{key}\"");
            Assert.Equal(1234.5m, phone.VM.Distance);

            // The first backspace removes the half, and the second removes the 4, leaving 123.
            phone.Tap("Button \"<-\"");
            phone.Tap("Button \"<-\"");
            Assert.Equal(123m, phone.VM.Distance);

            // After Send the next digit starts a new distance, 7, rather than appending.
            phone.Tap("Button \"Send\"");
            phone.Tap("Button \"7\"");
            Assert.Equal(7m, phone.VM.Distance);
        }

        [Fact]
        public void SpeedNumpadTakesOneDecimal()
        {
            using var phone = new Phone(panel: 7);
            // Only one decimal is kept: 12.3, with the 4 dropped.
            foreach (var key in new[] { "1", "2", ".", "3", "4" }) phone.Tap($"Button \"{key}\"");
            Assert.Equal(12.3m, phone.VM.Speed);

            // The backspace leaves the point on screen, "12.", and two more leave "1".
            phone.Tap("Button \"<-\"");
            Assert.Contains("Label \"12.\"", phone.Screen);
            phone.Tap("Button \"<-\"");
            phone.Tap("Button \"<-\"");
            Assert.Contains("Label \"1\"", phone.Screen);
        }

        [Fact]
        public void PortIsTheDefaultOrTheGivenOneAndAWrongOneStopsSend()
        {
            using var phone = new Phone(panel: 6);
            // With no port given, the port is 8001.
            phone.VM.AddressString = "judge.local";
            Assert.Equal(8001, phone.VM.Port);
            phone.VM.AddressString = "judge.local:9000";
            Assert.Equal(9000, phone.VM.Port);

            // Port 0 is accepted here but refused when sending.
            phone.VM.AddressString = "judge.local:0";
            phone.Tap("Button \"Send\"");
            Assert.Contains("*** Error: Invalid IP adress.", phone.Output.ToString());
        }

        [Fact]
        public void DeductionsAreLimitedAndTheirTotalToTwenty()
        {
            // With limiting off, the steppers take 8, 6 and 7. Send refuses them, and nothing with
            // "style" reaches the server.
            using var phone = new Phone(panel: 0, new Dictionary<string, object> { ["LimitDeductions"] = false });
            phone.Type("Stepper", "8");
            phone.Type("Stepper", "6", 1);
            phone.Type("Stepper", "7", 2);
            phone.Tap("Button \"Send\"");
            Assert.Contains("*** Error: Deduction too high", phone.Output.ToString());
            Assert.DoesNotContain("style", phone.Received);

            // Turning on the second CheckBox in the settings makes the same Send go through as
            // Flight 5, Landing 5, Outrun 7, total 17. The first two values are cut down to 5.
            phone.Tap("Button \"Settings\"");
            phone.Tap("CheckBox", 1);
            phone.Run("back");
            phone.Tap("Button \"Send\"");
            Assert.Contains("style: no competitor: Judge a, Total 17, Flight 5, Landing 5, Outrun 7", phone.Received);
        }

        [Fact]
        public void FiveRecentAddressesAreSuggestedNewestFirst()
        {
            using var phone = new Phone(panel: 0);
            // Six addresses are entered, one per visit to the settings.
            for (var i = 1; i <= 6; i++)
            {
                phone.Tap("Button \"Settings\"");
                phone.Type("AutoSuggestBox", $"127.0.0.{i}");
                phone.Run("back");
            }

            phone.Tap("Button \"Settings\"");
            phone.Type("AutoSuggestBox", "127.0");
            Assert.EndsWith("suggestions: 0 127.0.0.6 | 1 127.0.0.5 | 2 127.0.0.4 | 3 127.0.0.3 | 4 127.0.0.2", phone.Line("AutoSuggestBox"));
        }

        [Fact]
        public void SuggestionFilterBringsItemsBackWhenTextIsDeleted()
        {
            // The control is tested on its own, without a phone.
            var box = new AutoSuggestBox { ItemsSource = new List<string> { "12", "31", "45" } };
            box.Behaviors.Add(new AutoSuggestBoxCustomBehavior());

            // "1" keeps items containing it anywhere, so "31" stays too, while "45" goes.
            box.ReportTypedText("1");
            Assert.Equal(new[] { "12", "31" }, box.ItemsSource);
            // Deleting the text restores the full original list, not the filtered one.
            box.ReportTypedText("");
            Assert.Equal(new[] { "12", "31", "45" }, box.ItemsSource);
        }

        /// <summary>
        /// A prompt shown 29 days ago stays quiet, while one shown 31 days ago returns.
        /// </summary>
        [Theory]
        [InlineData(29, false)]
        [InlineData(31, true)]
        public void UpdatePromptReturnsAfterThirtyDays(int daysAgo, bool asks)
        {
            var shown = DateTime.Now.AddDays(-daysAgo).ToString(CultureInfo.InvariantCulture);
            using var phone = new Phone(panel: 0, new Dictionary<string, object> { ["UpdatePopupTime"] = shown });

            Assert.Equal(asks, phone.Output.ToString().Contains("*** Update K-Jump:"));
        }

        [Fact]
        public void SavedListsComeBackAfterARestartAndOnlyUnsentAreSentFirst()
        {
            using var phone = new Phone(panel: 8);
            phone.Tap("Button \"Update\"");
            phone.Tap("Button \"Send\"");
            phone.Tap("ImageButton", 1);
            phone.Tap("Button \"Save\"");
            // A measurement is added through the VM and saved, so the measurements list is checked
            // for persistence as well.
            phone.VM.MeasurementsList.AddItem(new MeasurementsItem { Competitor = phone.VM.CompetitorItems[2], Height = "170" });
            phone.VM.SaveMeasurementsList();

            // A new device and VM are built from the same properties file; the lists must come
            // back from what was saved.
            phone.Start();

            var remarks = phone.VM.EquipmentControlList;
            // Both remarks return with true, and only the second with false, since the first was
            // sent before Save.
            Assert.Equal(new[] { "1 Anna Berg Round 1", "2 Hanna Lind Round 1" }, remarks.GetItems(true).Select(x => $"{x.DisplayText} {x.Round.Name}"));
            Assert.Equal("2 Hanna Lind", remarks.GetItems(false).Single().DisplayText);
            Assert.Equal("3 Eva Moser: Height 170", phone.VM.MeasurementsList.Items.Select(x => $"{x.DisplayText}: {x.DisplayDetail}").Single());
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            using var phone = new Phone(panel: 9);
            // The client is used directly against the server, outside the app.
            var client = new JudgeClient(null);
            var items = new[] { new MeasurementsItem { Competitor = client.GetCompetition(phone.Address).Competitors[0], Arm = "60" } };

            // The wrong password raises AuthFailedException, and only the right one gets the
            // measurement into the server's log.
            Assert.Throws<AuthFailedException>(() => client.SendMeasurements(phone.Address, "wrong", items));
            client.SendMeasurements(phone.Address, Phone.Password, items);
            Assert.Contains("measurements: 1 Anna Berg: Arm 60", phone.Received);
        }

        [Fact]
        public void ConnectedUntilTheServerStops()
        {
            using var phone = new Phone(panel: 0);
            // Connected becomes true once the app reaches the server, which can take a while, so
            // it is polled.
            Phone.WaitFor(() => phone.VM.Connected);

            phone.Server.Stop();

            // Once the server is stopped, the app eventually shows "Could not connect" and
            // Connected turns false.
            Phone.WaitFor(() => phone.Screen.Contains("Label \"Could not connect\""));
            Assert.False(phone.VM.Connected);
        }
    }
}
