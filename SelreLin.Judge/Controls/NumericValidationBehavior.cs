using SelreLin.Judge.Helpers;
using Xamarin.Forms;

namespace SelreLin.Judge.Controls
{
    /// <summary>
    /// Shows an entry's text in red while it is not a number, read as the measurements are read:
    /// digits with a decimal point of the current culture. An empty entry is valid.
    /// </summary>
    public class NumericValidationBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            base.OnAttachedTo(entry);
            entry.TextChanged += OnEntryTextChanged;
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        static void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            ((Entry)sender).TextColor = DecimalHelper.IsEmptyOrNumber(e.NewTextValue) ? Color.Default : Color.Red;
        }
    }
}
