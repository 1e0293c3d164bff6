using Xamarin.Forms;

namespace SelreLin.Judge.Controls
{
    /// <summary>
    /// The app's button; a platform renderer gives it its look.
    /// </summary>
    public class CustomButton : Button
    {
    }
}
