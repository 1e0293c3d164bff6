/*
 * A popup page with two actions: each handler sets its flag and then closes the popup, so a caller
 * can read Send or Delete afterwards to learn which action was chosen.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemPopup : PopupPage
    {
        public ItemPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both flags stay false if the popup closes without either handler running.
        /// </summary>
        public bool Send { get; private set; }
        public bool Delete { get; private set; }

        async void Send_Clicked(object sender, EventArgs e)
        {
            // The flag is set before closing, so it is already true when the popup is gone.
            Send = true;
            await Navigation.PopPopupAsync();
        }

        async void Delete_Clicked(object sender, EventArgs e)
        {
            Delete = true;
            await Navigation.PopPopupAsync();
        }
    }
}
