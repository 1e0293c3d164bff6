/*
 * Shows a popup that lists the view model's equipment control items, grouped by round name, and
 * lets the user send, resend or clear them, or act on a single item. Every action that changes the
 * list calls the view model first and then RefreshItems, which rebuilds the grouped collection,
 * rebinds it to lstItems and updates the buttons. Tapping an item opens an ItemPopup, and the
 * choice made there is applied when that popup disappears. The list is saved through the view
 * model whenever this popup disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelreLin.Judge.Net;
using SelreLin.Judge.ViewModel;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using i18n = SelreLin.AppResources.Resources;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace SelreLin.Judge
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EquipmentControlPopup
    {
        private readonly MainVM vm;

        public ICommand ItemPressedCommand { get; }

        private ObservableCollection<EquipmentControlGroup> _groupItems;

        /// <summary>
        /// True when any item in any group has Sent set to false; with no groups it is false.
        /// </summary>
        private bool HasUnsent
        {
            get
            {
                return _groupItems.Any(x => x.Any(y => !y.Sent));
            }
        }

        public EquipmentControlPopup(MainVM vm)
        {
            InitializeComponent();

            ItemPressedCommand = new AsyncCommand<EquipmentControlItem>(ItemPressed);

            this.vm = vm;
            // With the page as its own binding context, bindings can reach ItemPressedCommand.
            BindingContext = this;

            // This runs after vm is assigned, because RefreshItems reads vm.EquipmentControlList.
            RefreshItems();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            vm.SaveEquipmentControlList();
        }

        private void RefreshItems()
        {
            if (_groupItems != null)
            {
                _groupItems.Clear();
            }

            _groupItems = new ObservableCollection<EquipmentControlGroup>();

            // Items are sorted by round order before grouping, and GroupBy keeps first-seen order,
            // so rounds ordered 1 and 2 give groups in that order, each sorted by competitor
            // order. Rounds that share a name fall into one group.
            foreach (var roundGroup in vm.EquipmentControlList.GetItems(true).OrderBy(x => x.Round.Order).GroupBy(x => x.Round.Name))
            {
                _groupItems.Add(new EquipmentControlGroup(roundGroup.Key,
                    roundGroup.OrderBy(x => x.Competitor.Order)));
            }

            lstItems.ItemsSource = _groupItems;

            var hasItems = _groupItems.Any();

            btnClear.IsEnabled = hasItems;
            btnSend.IsEnabled = hasItems;

            // The label reads Send when the list is empty or anything is unsent, and Resend only
            // when every item has been sent.
            btnSend.Text = !hasItems || HasUnsent ? i18n.Send : i18n.Resend;
        }

        private async void Send_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Unsent items are sent at once with false; when everything is already sent, the
                // user must confirm before the send runs with true.
                if (HasUnsent)
                {
                    vm.SendEquipmentControlListCommand?.Execute(false);

                    RefreshItems();
                }
                else
                {
                    if (await DisplayAlert(i18n.Resend, i18n.AreYouSure, i18n.Yes, i18n.No))
                    {
                        vm.SendEquipmentControlListCommand?.Execute(true);

                        RefreshItems();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in these async void handlers are logged rather than rethrown.
                Serilog.Log.Logger.Error(ex, "Send equipment control");
            }
        }

        private async void Clear_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (await DisplayAlert(i18n.Clear, i18n.AreYouSure, i18n.Yes, i18n.No))
                {
                    vm.EquipmentControlList.Clear();

                    RefreshItems();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Error(ex, "Clear equipment control");
            }
        }

        private async void Close_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopPopupAsync();
        }

        private async Task ItemPressed(EquipmentControlItem item)
        {
            try
            {
                var popup = new ItemPopup();
                // The handler runs once the item popup closes and reads the choice made there.
                popup.Disappearing += (s, e) =>
                {
                    // Send is checked before Delete. If neither is set, the list is only
                    // refreshed.
                    if (popup.Send)
                    {
                        vm.SendEquipmentControlItemCommand?.Execute(item);
                    }
                    else if (popup.Delete)
                    {
                        vm.EquipmentControlList.RemoveItem(item);
                        _groupItems.FirstOrDefault(x => x.Contains(item))?.Remove(item);
                    }

                    RefreshItems();
                };

                await Navigation.PushPopupAsync(popup, false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Error(ex, "Show equipment control item");
            }
        }

        /// <summary>
        /// Holds the items of one round together with that round's name, so they can be shown as a
        /// group in the list.
        /// </summary>
        private class EquipmentControlGroup : ObservableCollection<EquipmentControlItem>
        {
            public string RoundName { get; set; }

            public EquipmentControlGroup(string roundName, IEnumerable<EquipmentControlItem> items) : base(items)
            {
                RoundName = roundName;
            }
        }
    }
}
