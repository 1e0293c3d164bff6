// Replacement for Rg.Plugins.Popup, which the package registry does not serve: a popup is a page
// shown above the app's main page, on one stack for the whole app.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public ScaleAnimation Animation { get; set; }
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public enum PopupPosition
    {
        Center,
        Top,
        Bottom,
        Left,
        Right,
    }

    /// <summary>
    /// How a popup grows in and shrinks out. Only a renderer animates; the values are kept for it.
    /// </summary>
    public class ScaleAnimation
    {
        public PopupPosition PositionIn { get; set; }
        public PopupPosition PositionOut { get; set; }
        public double ScaleIn { get; set; }
        public double ScaleOut { get; set; }
        public uint DurationIn { get; set; }
        public uint DurationOut { get; set; }
        public Easing EasingIn { get; set; }
        public Easing EasingOut { get; set; }
        public bool HasBackgroundAnimation { get; set; }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        static readonly List<PopupPage> Stack = new List<PopupPage>();

        /// <summary>
        /// The open popups, the topmost last.
        /// </summary>
        public static IReadOnlyList<PopupPage> PopupStack => Stack;

        public static Task PushPopupAsync(this INavigation navigation, PopupPage page, bool animate = true)
        {
            Stack.Add(page);
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public static Task PopPopupAsync(this INavigation navigation, bool animate = true)
        {
            if (Stack.Count > 0)
            {
                var page = Stack[Stack.Count - 1];
                Stack.RemoveAt(Stack.Count - 1);
                page.SendDisappearing();
            }
            return Task.CompletedTask;
        }
    }
}
