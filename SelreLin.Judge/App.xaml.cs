/*
 * Sets the culture from a platform localization service, builds the main page, and on start hands
 * control to the page's view model when its binding context is a MainVM.
 */
using SelreLin.AppResources;
using SelreLin.Judge.ViewModel;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge
{
    public partial class App : Application
    {
        public App()
        {
			// Runs before InitializeComponent and page construction, so anything they format
			// already sees this culture.
			CultureInfo.CurrentCulture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
			CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture;

			InitializeComponent();

            MainPage = new MainPage();
        }

        protected override async void OnStart()
        {
            if (MainPage.BindingContext is MainVM context)
            {
                await context.OnStart();
            }
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
