/*
 * Takes the view model from the XAML-set binding context, gives it an alert callback, and opens a
 * settings popup sharing that view model.
 */
using SelreLin.Judge.ViewModel;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SelreLin.Judge
{
    public partial class MainPage : ContentPage
	{
		private readonly MainVM vm;

        public MainPage()
        {
			InitializeComponent();
			vm = (MainVM)BindingContext;
			vm.DisplayAlert = Alert;
		}

		async Task<bool> Alert(string title, string message, string accept, string cancel)
		{
			// A null cancel shows a one-button alert, which always yields false.
			if (cancel is null)
			{
				await DisplayAlert(title, message, accept);
				return false;
			}
			else
				return await DisplayAlert(title, message, accept, cancel);
		}

		async void Settings_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushPopupAsync(new SettingsPopup(vm));
		}
	}
}
