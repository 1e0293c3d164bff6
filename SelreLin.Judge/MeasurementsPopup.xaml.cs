/*
 * Shows the measurement items held by the main view model, sorted by competitor name, and lets the
 * user send or resend them, clear them, or open one item to send or delete it. Each action changes
 * the view model's list and then calls RefreshItems, which rebuilds the bound collection and the
 * button states. The list is saved whenever the popup disappears.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SelreLin.Judge.Net;
using SelreLin.Judge.ViewModel;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Extensions;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using i18n = SelreLin.AppResources.Resources;

namespace SelreLin.Judge
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MeasurementsPopup : PopupPage
	{
		/// <summary>
		/// Owns the measurements list and the send commands that this popup reads and changes.
		/// </summary>
		readonly MainVM vm;
		ObservableCollection<MeasurementsItem> _items;
		bool HasUnsent
		{
			// Decides both the Send/Resend label and whether sending asks for confirmation.
			get { return _items.Any(x => !x.Sent); }
		}

		public MeasurementsPopup(MainVM vm)
		{
			InitializeComponent();

			ItemPressedCommand = new AsyncCommand<MeasurementsItem>(ItemPressed);

			this.vm = vm;
			// Set after the command so the XAML can bind to ItemPressedCommand on this page.
			BindingContext = this;

			RefreshItems();
		}

		public ICommand ItemPressedCommand { get; }

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			vm.SaveMeasurementsList();
		}

		void RefreshItems()
		{
			if (_items != null)
			{
				_items.Clear();
			}

			// A fresh collection is built and reassigned on every refresh rather than updated in
			// place.
			_items = new ObservableCollection<MeasurementsItem>();
			foreach (var item in vm.MeasurementsList.GetItems(true).OrderBy(x => x.Competitor.Name))
			{
				_items.Add(item);
			}

			lstItems.ItemsSource = _items;
			var enabled = _items.Any();
			btnClear.IsEnabled = enabled;
			btnSend.IsEnabled = enabled;

			// With no items the label is Send; when every item is already sent it is Resend.
			btnSend.Text = !enabled || HasUnsent ? i18n.Send : i18n.Resend;
		}

		async void Send_Clicked(object sender, EventArgs e)
		{
			try
			{
				// Unsent items are sent straight away with false; resending all requires
				// confirmation and passes true.
				if (HasUnsent)
				{
					vm.SendMeasurementsListCommand?.Execute(false);
					RefreshItems();
					return;
				}

				if (await DisplayAlert(i18n.Resend, i18n.AreYouSure, i18n.Yes, i18n.No))
				{
					vm.SendMeasurementsListCommand?.Execute(true);
					RefreshItems();
				}
			}
			catch (Exception ex)
			{
				Log.Logger.Error(ex, "Send measurements");
			}
		}

		async void Clear_Clicked(object sender, EventArgs e)
		{
			try
			{
				if (await DisplayAlert(i18n.Clear, i18n.AreYouSure, i18n.Yes, i18n.No))
				{
					vm.MeasurementsList.Clear();
					RefreshItems();
				}
			}
			catch (Exception ex)
			{
				Log.Logger.Error(ex, "Clear measurements");
			}
		}

		async void Close_Clicked(object sender, EventArgs e)
		{
			await Navigation.PopPopupAsync();
		}

		async Task ItemPressed(MeasurementsItem item)
		{
			try
			{
				var popup = new ItemPopup();
				// Runs when the item popup closes; Send is checked before Delete, and the list
				// refreshes even when neither is set.
				popup.Disappearing += (s, e) =>
				{
					if (popup.Send)
					{
						vm.SendMeasurementsItemCommand?.Execute(item);
					}
					else if (popup.Delete)
					{
						vm.MeasurementsList.RemoveItem(item);
						_items.Remove(item);
					}
					RefreshItems();
				};
				await Navigation.PushPopupAsync(popup, false);
			}
			catch (Exception ex)
			{
				Log.Logger.Error(ex, "Show measurements item");
			}
		}
	}
}
