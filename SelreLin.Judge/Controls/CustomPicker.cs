using Xamarin.Forms;

namespace SelreLin.Judge.Controls
{
    /// <summary>
    /// The app's picker; a platform renderer gives it its look.
    /// </summary>
    public class CustomPicker : Picker
    {
    }
}
