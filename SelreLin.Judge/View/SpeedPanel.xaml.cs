/*
 * Builds a decimal speed from keypad presses: whole digits plus at most one tenths digit. Two
 * flags carry state between presses: a point typed but not yet followed by a digit, and a tenths
 * digit already typed. OnValueChange clears both, so handlers set flags after assigning Value.
 * Every handler ends by redrawing the label.
 */
using SelreLin.Judge.Extensions;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge.View {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpeedPanel : ValuePanel<decimal> {
        bool _decimalWaiting;
        bool _tenthsEntered;

        public SpeedPanel() {
            InitializeComponent();
        }

        protected override void OnValueChange(decimal oldValue, decimal newValue) {
            _decimalWaiting = false;
            _tenthsEntered = false;
            UpdateUI();
        }

        void UpdateUI() {
            var strVal = Value.ToString();
            // A pending point shows as a trailing culture separator, e.g. 12 displays as "12.".
            if (_decimalWaiting && Value.IsWhole()) {
                strVal += CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator;
            }
            lblSpeed.Text = strVal;
        }

        void Digit_Pressed(object sender, EventArgs e) {
            var button = (Button)sender;
            AddDigit(button.Text);
        }

        void Decimal_Pressed(object sender, EventArgs e) {
            AddDecimal();
        }

        void Back_Pressed(object sender, EventArgs e) {
            Back();
        }

        void AddDigit(string digit) {
            // With ClearOnNext set, the first digit starts a new value instead of extending the
            // shown one.
            if (ClearOnNext) {
                Value = 0;
                _tenthsEntered = false;
            }

            if (Value.IsWhole() && !_tenthsEntered) {
                if (_decimalWaiting) {
                    // Only a whole value takes a tenths digit, so one decimal place is the limit:
                    // 12, ".", 5 gives 12.5, and later digits are ignored. A zero leaves the value
                    // as it is and raises no OnValueChange, so the flags are set here.
                    Value = Value + (decimal.Parse(digit) / 10);
                    _decimalWaiting = false;
                    _tenthsEntered = true;
                }
                else if (Value < 1_000) {
                    // Digits join as text: 12 and "3" give 123, while 0 and "5" give 5.
                    Value = int.Parse(Value + digit);
                }
            }

            UpdateUI();
        }

        void AddDecimal() {
            if (!_decimalWaiting) {
                _decimalWaiting = true;
                // Keeps the shown value so the next digit adds tenths instead of clearing it.
                ClearOnNext = false;
            }

            UpdateUI();
        }

        void Back() {
            _tenthsEntered = false;
            // A pending point is cancelled first, so "12." returns to 12 with Value untouched.
            if (_decimalWaiting) {
                _decimalWaiting = false;
                UpdateUI();
                return;
            }

            if (Value.IsWhole()) {
                if (Value > 0) {
                    var strVal = Value.ToString();
                    // 123 becomes 12, and a single digit leaves an empty string, which becomes 0.
                    var strValMinusDigit = strVal.Remove(strVal.Length - 1, 1);
                    if (strValMinusDigit.Length == 0) {
                        Value = 0;
                    }
                    else {
                        Value = int.Parse(strValMinusDigit);
                    }
                }
            }
            else {
                // Truncating 12.5 leaves "12." pending, so a new tenths digit can follow.
                Value = (int)Value;
                _decimalWaiting = true;
            }

            UpdateUI();
        }
    }
}
