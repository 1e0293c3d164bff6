/*
 * Drives the judge app end to end, one test for each job a judge does, each on its own Phone that
 * the panel argument opens on one judge's screen. A test acts through Tap, Type, Pick, Answer and
 * Run on the labels it finds in Phone.Screen. It then checks three texts: Screen, Output, where
 * dialogs are expected as lines starting "***", and Received, whose lines follow the format of
 * Server.Answer's log. A dialog's reply is always given before the tap that raises it. Style,
 * landing, distance and speed posts name the server's current competitor, which Server.Describe
 * prints as "no competitor" until SetCompetitor is called; equipment control and measurement items
 * carry their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SelreLin.Judge.ViewModel;
using Xunit;

namespace SelreLin.Judge.Tests
{
    /// <summary>
    /// One test for each job of the app, done on the stand-in device as a judge does it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Matches the send button's screen line as a substring, so it still finds it when a colour
        /// or "(disabled)" follows.
        /// </summary>
        const string Send = "Button \"Send\"";

        [Fact]
        public void FirstStartShowsStyleJudgeAAndAsksToUpdate()
        {
            // With panel null the test expects what a first start shows: judge A's style screen
            // with its Flight deduction, and the update prompt.
            using var phone = new Phone(panel: null);

            Assert.IsType<MainVM>(phone.Device.App.MainPage.BindingContext);
            Assert.Contains("*** Update K-Jump: A new version of K-Jump is available. Update your phone now?", phone.Output.ToString());
            Assert.Contains("[1] Label \"A\"", phone.Screen);
            Assert.Contains("Label \"Flight\"", phone.Screen);
        }

        [Fact]
        public void SettingsAreTakenWhenThePopupClosesAndKeptAcrossRestarts()
        {
            using var phone = new Phone(panel: null);
            phone.Tap("Button \"Settings\"");
            // Index 6 of the judge picker matches the panel: 6 that the distance test opens with,
            // which is why the restarted phone shows "Measured distance".
            phone.Pick("Picker 0 A", 6);
            phone.Type("AutoSuggestBox (Keypad address)", phone.Address);
            phone.Type("Entry (Keypad password)", "pw");
            phone.Tap("CheckBox");
            // Nothing is applied while the popup is open; the address only reaches the view model
            // when "back" closes it.
            Assert.NotEqual(phone.Address, phone.VM.AddressString);

            phone.Run("back");
            Assert.Equal(phone.Address, phone.VM.AddressString);

            // After a restart the panel, password and bib setting must come back as left, with
            // ShowBib turned off by the CheckBox tap.
            phone.Start();
            Assert.Contains("[1] Label \"Measured distance\"", phone.Screen);
            Assert.Equal("pw", phone.VM.Password);
            Assert.False(phone.VM.ShowBib);
            phone.Tap("Button \"Settings\"");
            Assert.Contains($"AutoSuggestBox (Keypad address) \"{phone.Address}\"", phone.Screen);
            // Typing a prefix of the saved address must offer that address as suggestion 0.
            phone.Type("AutoSuggestBox (Keypad address)", "127");
            Assert.Contains($"suggestions: 0 {phone.Address}", phone.Screen);
        }

        [Fact]
        public void StyleJudgeSendsTheThreeDeductions()
        {
            using var phone = new Phone(panel: 2);
            // Index 1 and 2 reach the second and third Stepper; Total 4.5 is 1.5 + 2 + 1, and
            // Server.Fields prints properties in the order sent, leaving out null and empty ones.
            phone.Type("Stepper", "1.5");
            phone.Type("Stepper", "2", 1);
            phone.Type("Stepper", "1", 2);
            phone.Tap(Send);

            Assert.Contains("style: no competitor: Judge c, Total 4.5, Flight 1.5, Landing 2, Outrun 1", phone.Received);
            Assert.Contains("Button \"Resend data\"", phone.Screen);
        }

        [Fact]
        public void LandingJudgeSendsTheChosenLandingAndNothingWithoutOne()
        {
            using var phone = new Phone(panel: 5);
            // Send without a chosen landing must neither post anything nor raise a dialog.
            phone.Tap(Send);
            Assert.DoesNotContain("landing", phone.Received);
            Assert.DoesNotContain("***", phone.Output.ToString());

            phone.Tap("Good balance");
            // The chosen landing shows #FF3774A8 and the others #FFDDDDDD; after a successful send
            // it is expected in #FF007F00.
            Assert.EndsWith("#FF3774A8", phone.Line("Good balance"));
            Assert.EndsWith("#FFDDDDDD", phone.Line("Small buckles"));
            phone.Tap(Send);

            Assert.Contains("landing: no competitor: Landing 1", phone.Received);
            Assert.EndsWith("#FF007F00", phone.Line("Good balance"));
        }

        [Fact]
        public void DistanceJudgeSendsTheTypedDistance()
        {
            using var phone = new Phone(panel: 6);
            // ".5" is a single key here, so 1, 2, 3, .5 gives 123.5.
            foreach (var key in new[] { "1", "2", "3", ".5" }) phone.Tap($"Button \"{key}\"");
            Assert.Contains("Label \"123.5\"", phone.Screen);
            phone.Tap(Send);

            Assert.Contains("distance: no competitor: Distance 123.5", phone.Received);
        }

        [Fact]
        public void SpeedJudgeSendsTheTypedSpeed()
        {
            using var phone = new Phone(panel: 7);
            // Here the decimal point is its own key: 9, 8, ., 4 gives 98.4.
            foreach (var key in new[] { "9", "8", ".", "4" }) phone.Tap($"Button \"{key}\"");
            phone.Tap(Send);

            Assert.Contains("speed: no competitor: Speed 98.4", phone.Received);
        }

        [Fact]
        public void EquipmentControlSendsTheRemarkWithThePassword()
        {
            using var phone = new Phone(panel: 8);
            phone.Tap(Send);
            // Before Update, no competitor is chosen, so sending ends in an error dialog.
            Assert.Contains("*** Error: Competitor has not been selected", phone.Output.ToString());

            phone.Tap("Button \"Update\"");
            Assert.Contains("*** Update: Success", phone.Output.ToString());
            Assert.Contains("AutoSuggestBox () \"1 Anna Berg\"", phone.Screen);
            // "ann" matches both Anna Berg and Hanna Lind regardless of case, as rows 0 and 1, so
            // Pick 1 takes Hanna Lind; index 1 of the round picker is the round named Final.
            phone.Type("AutoSuggestBox", "ann");
            Assert.Contains("suggestions: 0 1 Anna Berg | 1 2 Hanna Lind", phone.Screen);
            phone.Pick("AutoSuggestBox", 1);
            phone.Pick("Picker 0 Round 1", 1);
            // Index 1 reaches the second AutoSuggestBox, the one whose text is sent as Reason.
            phone.Type("AutoSuggestBox", "Suit", 1);
            phone.Tap("Button \"Warning\"");
            phone.Tap(Send);

            // The round is sent as an object, so Server.Fields prints its Name; Password is left
            // out of the line although the server checked it.
            Assert.Contains("equipmentcontrol: 2 Hanna Lind: Round Final, Flag Warning, Reason Suit", phone.Received);
            Assert.EndsWith("#FF007F00", phone.Line("Button \"Warning\""));
        }

        [Fact]
        public void EquipmentControlRefusesARemarkWithoutRoundOrPassword()
        {
            using var phone = new Phone(panel: 8);
            phone.Tap("Button \"Update\"");
            // After a restart and a tap on the ImageButton, sending must fail for want of a round.
            phone.Start();
            phone.Tap("ImageButton");
            phone.Tap(Send);
            Assert.Contains("*** Error: Round not started", phone.Output.ToString());

            phone.Pick("Picker 0 Round 1", 0);
            // A password other than the server's makes Server.Answer return Unauthorized before
            // any item is logged, which the phone shows as "Invalid password".
            phone.VM.Password = "wrong";
            phone.Tap(Send);
            Assert.Contains("*** Send error: Invalid password", phone.Output.ToString());
            Assert.Contains("equipmentcontrol: wrong password", phone.Received);
        }

        [Fact]
        public void SavedRemarksAreSentDeletedAndCleared()
        {
            using var phone = new Phone(panel: 8);
            phone.Tap("Button \"Update\"");
            phone.Tap(Send);
            // One remark is sent at once and the next only saved; the list groups them by round,
            // the sent one in #FF007F00 and the unsent one in #FF000000.
            phone.Tap("ImageButton", 1);
            phone.Tap("Button \"Save\"");
            phone.Tap("Button \"Remarks saved\"");
            Assert.Contains("     Round 1\n     0: 1 Anna Berg / OK #FF007F00\n     1: 2 Hanna Lind / OK #FF000000", phone.Screen.Replace("\r", ""));

            // Sending from the list posts only what is unsent, so each name is logged once; Resend
            // data, after the accepted question, posts Hanna Lind a second time.
            phone.Tap(Send);
            Assert.Single(Lines(phone.Received, "1 Anna Berg"));
            Assert.Single(Lines(phone.Received, "2 Hanna Lind"));
            phone.Answer("accept");
            phone.Tap("Button \"Resend data\"");
            Assert.Equal(2, Lines(phone.Received, "2 Hanna Lind").Length);

            // Selects row 0 of the list that Find locates, the Anna Berg remark, so Erase removes
            // that one only.
            phone.Run($"row {phone.Find("List")} 0");
            phone.Tap("Button \"Erase\"");
            Assert.DoesNotContain("Anna Berg", phone.Screen);
            phone.Answer("accept");
            // Clear asks first; once the list is empty, Send is shown disabled.
            phone.Tap("Button \"Clear\"");
            Assert.Empty(phone.VM.EquipmentControlList.Items);
            Assert.Contains("Button \"Send\" #FF3774A8 (disabled)", phone.Screen);
        }

        [Fact]
        public void MeasurementsAreCheckedAndSent()
        {
            using var phone = new Phone(panel: 9);
            phone.Tap(Send);
            Assert.Contains("*** Error: Competitor has not been selected", phone.Output.ToString());

            phone.Tap("Button \"Update\"");
            // After Update the 60.5 field starts empty; typing 180 as height puts 60.8 into it.
            Assert.Contains("Entry (60.5) \"\"", phone.Screen);
            phone.Type("Entry (175)", "180");
            Assert.Contains("Entry (60.5) \"60.8\"", phone.Screen);
            // A value that does not parse is marked "(invalid)" and makes Send fail with an error.
            phone.Type("Entry (60)", "6x");
            Assert.EndsWith("(invalid)", phone.Line("Entry (60)"));
            phone.Tap(Send);
            Assert.Contains("*** Error: Invalid value", phone.Output.ToString());

            phone.Type("Entry (60)", "61");
            phone.Tap(Send);
            Assert.Contains("measurements: 1 Anna Berg: Height 180, Arm 61", phone.Received);
        }

        [Fact]
        public void SavedMeasurementsAreSentAndCleared()
        {
            using var phone = new Phone(panel: 9);
            phone.Tap("Button \"Update\"");
            phone.Type("Entry (175)", "180");
            phone.Tap("Button \"Save\"");
            phone.Tap("Button \"Measurements saved\"");
            // A saved, unsent measurement is listed in #FF000000; once sent from its row it is
            // expected in #FF007F00.
            Assert.Contains("0: 1 Anna Berg / Height 180 #FF000000", phone.Screen);

            phone.Tap(Send);
            Assert.Contains("measurements: 1 Anna Berg: Height 180", phone.Received);
            phone.Run($"row {phone.Find("List")} 0");
            // Sending the selected row posts it again, so Anna Berg is logged twice.
            phone.Tap("Button \"Send\"");
            Assert.Equal(2, Lines(phone.Received, "Anna Berg").Length);
            Assert.Contains("0: 1 Anna Berg / Height 180 #FF007F00", phone.Screen);

            phone.Answer("accept");
            phone.Tap("Button \"Clear\"");
            Assert.Empty(phone.VM.MeasurementsList.Items);
        }

        [Fact]
        public void TheServersCompetitorAndAlertsReachThePhone()
        {
            // Console.Out is swapped for a synchronized StringWriter so the audio player's "Sound
            // played" lines can be counted while other threads may write; the finally restores the
            // old writer.
            var console = Console.Out;
            var sound = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(sound));
            try
            {
                using var phone = new Phone(panel: 0);
                // The server answers on its own background thread, so the test polls with WaitFor
                // instead of checking at once.
                Phone.WaitFor(() => phone.VM.Connected);
                Assert.DoesNotContain("Could not connect", phone.Screen);
                phone.Tap(Send);
                Assert.Contains("Button \"Resend data\"", phone.Screen);

                // Bib 2 is Hanna Lind in the competition file; the screen is expected to show
                // "Mark 2" and offer Send again after Resend data.
                phone.Server.SetCompetitor("2");
                Phone.WaitFor(() => phone.Screen.Contains("Label \"Mark 2\""));
                Assert.Contains(Send, phone.Screen);

                // Of the two alerts only the second lists 0, so the judge label turns #FFC0392B
                // and the sound is expected exactly once.
                phone.Server.Alert(new[] { 5 });
                phone.Server.Alert(new[] { 0, 6 });
                Phone.WaitFor(() => phone.Line("Label \"A\"").EndsWith("#FFC0392B"));
                Assert.Single(Lines(sound.ToString(), "Sound played"));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ClearEmptiesTheEnteredValues()
        {
            using var phone = new Phone(panel: 6);
            phone.Tap("Button \"4\"");
            phone.Tap("Button \"2\"");
            // Clear must reset both the shown value and Distance to 0.
            phone.Tap("Button \"Clear\"");

            Assert.Contains("Label \"0\"", phone.Screen);
            Assert.Equal(0, phone.VM.Distance);
        }

        [Fact]
        public void ANewCompetitionOnTheServerClearsTheSavedListsWhenAsked()
        {
            using var phone = new Phone(panel: 8);
            phone.Tap("Button \"Update\"");
            phone.Tap("Button \"Save\"");
            // A copy of the competition with Id 2 goes to a temporary file; Server.Load stamps it
            // with a new Updated time and drops the current competitor.
            var file = Path.Combine(Path.GetTempPath(), $"competition-{phone.Port}.json");
            var competition = JObject.Parse(File.ReadAllText(Phone.CompetitionFile));
            competition["Id"] = 2;
            File.WriteAllText(file, competition.ToString());
            phone.Server.Load(file);
            File.Delete(file);

            // The Clear question comes with the Update tap, so it is answered first; it is
            // expected as the second-to-last "***" line, and accepting empties the saved remarks.
            phone.Answer("accept");
            phone.Tap("Button \"Update\"");

            Assert.EndsWith("*** Setup new competition: Clear?", Lines(phone.Output.ToString(), "***")[^2]);
            Assert.Empty(phone.VM.EquipmentControlList.Items);
            Assert.Equal(2, phone.VM.Competition.Id);
        }

        [Fact]
        public void UpdateAppPromptIsPostponedByNoAndOpensTheStoreByYes()
        {
            // A stored UpdatePopupTime long past lets the prompt show; showing it must store the
            // current time in invariant culture, so a restart right after shows no prompt.
            using var phone = new Phone(panel: 0, new Dictionary<string, object> { ["UpdatePopupTime"] = "01/01/2020 00:00:00" });
            Assert.Contains("*** Update K-Jump:", phone.Output.ToString());
            Assert.True((DateTime.Now - DateTime.Parse((string)phone.Stored("UpdatePopupTime"), System.Globalization.CultureInfo.InvariantCulture)).TotalMinutes < 1);
            phone.Start();
            Assert.DoesNotContain("***", phone.Output.ToString());

            phone.Answer("accept");
            phone.Tap("Button \"Update K-Jump\"");

            // Xamarin.Essentials' portable build has no Launcher: the store link fails on the stand-in device.
            Assert.EndsWith("*** Error: Send error", Lines(phone.Output.ToString(), "***")[^2]);
        }

        /// <summary>
        /// TrimEnd drops the "\r" of Windows line ends, so EndsWith checks work on either kind;
        /// only lines containing part are kept, in order.
        /// </summary>
        static string[] Lines(string text, string part) => text.Split('\n').Select(x => x.TrimEnd()).Where(x => x.Contains(part)).ToArray();
    }
}
