/*
 * Keypad entry of a distance: the digit, decimal and back button handlers edit the inherited
 * Value, and the OnValueChange override shows each new value in the label. Digits build a whole
 * number, and the decimal button can only add one half.
 */
using System;
using SelreLin.Judge.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DistancePanel : ValuePanel<decimal>
    {
        public DistancePanel()
        {
            InitializeComponent();
        }

        protected override void OnValueChange(decimal oldValue, decimal newValue)
        {
            lblDistance.Text = $"{newValue:G}";
        }

        void Digit_Pressed(object sender, EventArgs e)
        {
            var button = (Button) sender;
            AddDigit(button.Text);
        }

        void Decimal_Pressed(object sender, EventArgs e)
        {
            AddDecimal();
        }

        void Back_Pressed(object sender, EventArgs e)
        {
            Back();
        }

        void AddDigit(string digit)
        {
            if (ClearOnNext)
                Value = decimal.Zero;

            // Digits are appended only while Value is whole and below 1000, so 12 then "3" parses
            // "123" to 123.
            if (Value.IsWhole() && Value < 1000)
                Value = int.Parse(Value + digit);
        }

        void AddDecimal()
        {
            // Adding the half once turns 7 into 7.5.
            if (Value.IsWhole())
                Value += 0.5m;
        }

        void Back()
        {
            if (Value.IsWhole())
            {
                if (Value > decimal.Zero)
                {
                    var text = Value.ToString();

                    // Dropping the last character turns 123 into 12, and a single digit such as 5
                    // leaves an empty string, which becomes zero.
                    var truncatedText = text.Remove(text.Length - 1, 1);

                    if (truncatedText.Length == 0)
                        Value = decimal.Zero;
                    else
                        Value = int.Parse(truncatedText);
                }
            }
            else
            {
                // Casting to int drops the half, so 7.5 goes back to 7.
                Value = (int) Value;
            }
        }
    }
}
