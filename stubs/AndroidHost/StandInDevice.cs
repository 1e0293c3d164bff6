// Stand-in for the Android device: starts the real App on the stand-in platform, shows the top
// page as numbered lines of text and takes typed commands in place of the judge's fingers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using dotMorten.Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace SelreLin.Judge.AndroidHost
{
    public class StandInDevice
    {
        public const string Usage = "commands: tap N | type N TEXT | pick N I | row N I | back | show | quit";

        static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly BindablePropertyKey IsFocusedKey = (BindablePropertyKey)typeof(VisualElement).GetField("IsFocusedPropertyKey", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);

        static readonly object AlertSubscriber = new object();

        readonly TextReader _input;
        readonly TextWriter _output;
        readonly List<Element> _controls = new List<Element>();
        VisualElement _focused;

        public StandInDevice(string propertiesFile, TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
            StandInPlatform.Init(propertiesFile);
        }

        public App App { get; private set; }

        /// <summary>
        /// The page the judge sees: the topmost popup, else the main page.
        /// </summary>
        public Page TopPage => NavigationExtension.PopupStack.LastOrDefault() ?? App?.MainPage;

        /// <summary>
        /// Starts the app as the Android head does: new App(), then its start.
        /// </summary>
        public void Start()
        {
            lock (StandInPlatform.MainThread)
            {
                // Popups left open by an earlier app on this device close first.
                while (NavigationExtension.PopupStack.Count > 0) App.MainPage.Navigation.PopPopupAsync();

                // One device shows the alerts: the one that started the app last.
                MessagingCenter.Unsubscribe<Page, AlertArguments>(AlertSubscriber, Page.AlertSignalName);
                MessagingCenter.Subscribe<Page, AlertArguments>(AlertSubscriber, Page.AlertSignalName, (page, alert) => ShowAlert(alert));

                App = new App();
                Render(App.MainPage);
                App.SendStart();
            }
        }

        /// <summary>
        /// Runs one command; false for quit.
        /// </summary>
        public bool Execute(string command)
        {
            var parts = (command ?? "quit").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;

            lock (StandInPlatform.MainThread)
            {
                try
                {
                    switch (parts[0])
                    {
                        case "quit":
                            return false;
                        case "show":
                            break;
                        case "back":
                            // The phone's back button closes the topmost popup.
                            Focus(null);
                            if (NavigationExtension.PopupStack.Count > 0) App.MainPage.Navigation.PopPopupAsync();
                            break;
                        case "tap":
                            Tap(Control(parts));
                            break;
                        case "type":
                            Type(Control(parts), parts.Length > 2 ? parts[2] : "");
                            break;
                        case "pick":
                            Pick(Control(parts), Index(parts));
                            break;
                        case "row":
                            Row(Control(parts), Index(parts));
                            break;
                        default:
                            _output.WriteLine(Usage);
                            return true;
                    }
                }
                catch (DeviceException e)
                {
                    _output.WriteLine(e.Message);
                }
                _output.Write(Screen());
            }
            return true;
        }

        /// <summary>
        /// The top page as text: one numbered line per visible control, in tree order.
        /// </summary>
        public string Screen()
        {
            lock (StandInPlatform.MainThread)
            {
                var page = TopPage;
                Render(page);
                _controls.Clear();
                var screen = new StringWriter();
                screen.WriteLine($"--- {page.GetType().Name} ---");
                Describe(page, screen);
                return screen.ToString();
            }
        }

        /// <summary>
        /// What a renderer does: the platform is ready for every element, and the page is laid
        /// out on a phone's screen.
        /// </summary>
        static void Render(Page page)
        {
            // Marks each element as having a renderer, as a phone's renderers do when they attach;
            // elements added after this call stay unmarked until the next Render.
            foreach (var element in Enumerable.Prepend(page.Descendants(), page).OfType<VisualElement>())
                IsPlatformEnabled.SetValue(element, true);
            // Lays every page out on a fixed 360 by 640 area, while a phone lays it out on its own
            // screen size.
            page.Layout(new Rectangle(0, 0, 360, 640));
        }

        void Describe(Element element, TextWriter screen)
        {
            if (element is VisualElement visual && !visual.IsVisible) return;

            var line = Line(element);
            if (line != null)
            {
                _controls.Add(element);
                screen.WriteLine($"[{_controls.Count}] {line}");
                if (element is ListView list) DescribeRows(list, screen);
                return;
            }

            foreach (var child in ((IElementController)element).LogicalChildren)
                Describe(child, screen);
        }

        static string Line(Element element)
        {
            switch (element)
            {
                case Label label:
                    return $"Label \"{label.Text}\"{Colour(label.BackgroundColor)}";
                case Button button:
                    return $"Button \"{button.Text}\"{Colour(button.BackgroundColor)}{(button.IsEnabled ? "" : " (disabled)")}";
                case ImageButton imageButton:
                    return $"ImageButton{(imageButton.IsEnabled ? "" : " (disabled)")}";
                case Entry entry:
                    var text = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    return $"Entry ({entry.Placeholder}) \"{text}\"{(entry.TextColor == Color.Red ? " (invalid)" : "")}";
                case Picker picker:
                    return $"Picker {string.Join(" | ", picker.Items.Select((item, i) => $"{i} {item}"))} chosen: {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "none")}";
                case CheckBox checkBox:
                    return $"CheckBox [{(checkBox.IsChecked ? "x" : " ")}]";
                case Stepper stepper:
                    return $"Stepper {stepper.Value} ({stepper.Minimum}..{stepper.Maximum})";
                case AutoSuggestBox box:
                    var suggestions = box.IsSuggestionListOpen && box.ItemsSource != null
                        ? " suggestions: " + string.Join(" | ", box.ItemsSource.Cast<object>().Select((item, i) => $"{i} {AutoSuggestBox.GetMemberText(item, box.DisplayMemberPath)}"))
                        : "";
                    return $"AutoSuggestBox ({box.PlaceholderText}) \"{box.Text}\"{suggestions}";
                case ListView _:
                    return "List";
                default:
                    return null;
            }
        }

        static string Colour(Color color) => color == Color.Default ? "" : $" {color.ToHex()}";

        static void DescribeRows(ListView list, TextWriter screen)
        {
            var row = 0;
            foreach (var (header, cells) in Groups(list))
            {
                if (header != null) screen.WriteLine($"     {CellText(header)}");
                foreach (var cell in cells)
                    screen.WriteLine($"     {row++}: {CellText(cell)}");
            }
        }

        static IEnumerable<(Cell header, IEnumerable<Cell> cells)> Groups(ListView list)
        {
            ITemplatedItemsList<Cell> items = list.TemplatedItems;
            if (!list.IsGroupingEnabled)
                return new[] { ((Cell)null, Enumerable.Range(0, items.Count).Select(i => items[i])) };

            return Enumerable.Range(0, items.Count).Select(i => items.GetGroup(i))
                .Select(group => (group.HeaderContent, Enumerable.Range(0, group.Count).Select(i => group[i])));
        }

        static string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell textCell:
                    return $"{textCell.Text} / {textCell.Detail}{Colour(textCell.TextColor)}";
                case ViewCell viewCell:
                    return string.Join(" ", Enumerable.Prepend(viewCell.View.Descendants(), viewCell.View).OfType<Label>().Select(x => x.Text));
                default:
                    return cell?.ToString();
            }
        }

        Element Control(string[] parts)
        {
            if (parts.Length < 2 || !int.TryParse(parts[1], out var number) || number < 1 || number > _controls.Count)
                throw new DeviceException($"No control with that number. {Usage}");

            var control = _controls[number - 1];
            Focus(control as VisualElement);
            return control;
        }

        static int Index(string[] parts)
        {
            if (parts.Length < 3 || !int.TryParse(parts[2], out var index)) throw new DeviceException($"An index is missing. {Usage}");
            return index;
        }

        /// <summary>
        /// Touching a control takes the focus from the one before; text boxes take it.
        /// </summary>
        void Focus(VisualElement control)
        {
            if (_focused != null && _focused != control) ((IVisualElementController)_focused).SetValueFromRenderer(IsFocusedKey, false);
            _focused = control is Entry || control is AutoSuggestBox ? control : null;
            if (_focused != null && !_focused.IsFocused) ((IVisualElementController)_focused).SetValueFromRenderer(IsFocusedKey, true);
        }

        static void Tap(Element control)
        {
            if (control is VisualElement visual && !visual.IsEnabled) throw new DeviceException("That control is disabled.");

            switch (control)
            {
                // Raises only Clicked; a phone's touch also raises Pressed and Released around it.
                case Button button:
                    ((IButtonController)button).SendClicked();
                    break;
                case ImageButton imageButton:
                    ((IButtonController)imageButton).SendClicked();
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = !checkBox.IsChecked;
                    break;
                default:
                    throw new DeviceException("Only buttons and check boxes can be tapped.");
            }
        }

        static void Type(Element control, string text)
        {
            switch (control)
            {
                case Entry entry:
                    // Sets the whole text at once, so TextChanged fires once, where typing on a
                    // phone fires it for each keystroke.
                    entry.Text = text;
                    break;
                case AutoSuggestBox box:
                    box.ReportTypedText(text);
                    break;
                case Stepper stepper when double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value):
                    // Jumps straight to the value; a phone's stepper moves only by its Increment,
                    // one tap at a time.
                    stepper.Value = value;
                    break;
                default:
                    throw new DeviceException("Type into an entry, a suggestion box, or a number into a stepper.");
            }
        }

        static void Pick(Element control, int index)
        {
            switch (control)
            {
                case Picker picker when index >= 0 && index < picker.Items.Count:
                    picker.SelectedIndex = index;
                    break;
                case AutoSuggestBox box when box.IsSuggestionListOpen && index >= 0 && index < box.ItemsSource.Count:
                    box.ReportSuggestionChosen(box.ItemsSource[index]);
                    break;
                default:
                    throw new DeviceException("Pick an item shown by a picker or an open suggestion list.");
            }
        }

        static void Row(Element control, int index)
        {
            if (!(control is ListView list)) throw new DeviceException("Rows belong to a list.");

            var row = 0;
            var group = 0;
            foreach (var (_, cells) in Groups(list))
            {
                var inGroup = 0;
                foreach (var cell in cells)
                {
                    if (row++ == index)
                    {
                        list.NotifyRowTapped(group, inGroup, cell);
                        return;
                    }
                    inGroup++;
                }
                group++;
            }
            throw new DeviceException("The list has no such row.");
        }

        /// <summary>
        /// An alert: its text and buttons; with two buttons the answer is read, and no input left
        /// means cancel.
        /// </summary>
        void ShowAlert(AlertArguments alert)
        {
            _output.WriteLine($"*** {alert.Title}: {alert.Message}");
            if (alert.Accept == null)
            {
                _output.WriteLine($"*** [{alert.Cancel}]");
                // Resolves at once without waiting, where a phone keeps the alert open until its
                // button is tapped.
                alert.SetResult(false);
                return;
            }

            _output.Write($"*** accept [{alert.Accept}] or cancel [{alert.Cancel}]? ");
            var answer = _input.ReadLine()?.Trim();
            _output.WriteLine(answer);
            // Any answer other than "accept" or the accept button's text counts as cancel, where a
            // phone offers only the two buttons.
            alert.SetResult(answer != null && (answer.Equals("accept", StringComparison.OrdinalIgnoreCase) || answer.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase)));
        }

        class DeviceException : Exception
        {
            public DeviceException(string message) : base(message)
            {
            }
        }
    }
}
