/*
 * Edits the view model's address string in a popup and keeps up to five recently used addresses,
 * stored as JSON (address mapped to its last-used UTC time) in the application's persisted
 * properties under "AddressList". The constructor copies the model's address into the auto-suggest
 * box. When the user types, the suggestion list is rebuilt from that JSON, newest first. When the
 * popup disappears, the box text is written back to the model and then recorded in the stored
 * list. Losing focus clears and closes the suggestions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;

using SelreLin.Judge.ViewModel;
using dotMorten.Xamarin.Forms;
using Serilog;
using Newtonsoft.Json;

namespace SelreLin.Judge
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPopup : PopupPage
    {
        readonly MainVM vm;

        public SettingsPopup(MainVM vm)
        {
            InitializeComponent();

            this.vm = vm;
            BindingContext = vm;
            txtAddress.Text = vm.AddressString;
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            vm.AddressString = txtAddress.Text;
            SaveCurrentAddress();
        }


        void TxtAddress_Unfocused(object sender, FocusEventArgs e)
        {
            // Fix Xamarin's problem. Otherwise, clicking the textview will occur the recent list if the recent list is lost focus.
            txtAddress.ItemsSource = null;
            txtAddress.IsSuggestionListOpen = false;
        }

        void TxtAddress_TextChanged(object sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // Only typing refreshes the suggestions. Text set by code, such as the constructor's
            // assignment, or by picking a suggestion does not.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                UpdateItems();
            }
        }


        void UpdateItems()
        {
            if (Application.Current.Properties.ContainsKey("AddressList"))
            {
                var json = Application.Current.Properties["AddressList"] as string;
                if (json != null)
                {
                    try
                    {
                        // Malformed JSON falls into the catch and leaves no suggestions. A missing
                        // key or a non-string value falls through to the clear at the end instead.
                        var data = JsonConvert.DeserializeObject<Dictionary<string, DateTime>>(json)
                                             .OrderByDescending(x => x.Value).Select(x => x.Key);
                        txtAddress.ItemsSource = data.ToArray();
                    }
                    catch
                    {
                        txtAddress.ItemsSource = null;
                    }

                    return;
                }
            }
            txtAddress.ItemsSource = null;
        }


        void SaveCurrentAddress()
        {
            try
            {
                var data = new Dictionary<string, DateTime>();
                // If loading fails, the error is logged and the save goes on with the empty
                // dictionary, so the stored list then holds only the current address.
                try
                {
                    // load existed data
                    if (Application.Current.Properties.ContainsKey("AddressList"))
                    {
                        var json = Application.Current.Properties["AddressList"] as string;
                        if (json != null)
                            data = JsonConvert.DeserializeObject<Dictionary<string, DateTime>>(json);
                    }
                }
                catch (Exception exp)
                {
                    Log.Logger.Error(exp, "Load address list");
                }

                var str = txtAddress.Text;
                if (!string.IsNullOrWhiteSpace(str))
                {
                    // Re-entering a known address only refreshes its timestamp, so keys stay
                    // unique. The list is then cut to the five newest, so adding a sixth distinct
                    // address drops the oldest entry.
                    if (data.ContainsKey(str))
                        data[str] = DateTime.UtcNow;
                    else
                        data.Add(str, DateTime.UtcNow);
                }

                // update writing back to data raw
                Application.Current.Properties["AddressList"] = JsonConvert.SerializeObject(
                       data.OrderByDescending(x => x.Value).Take(5)
                       .ToDictionary(x => x.Key, x => x.Value)
                       );

                Application.Current.SavePropertiesAsync();
            }
            catch (Exception exp)
            {
                Log.Logger.Error(exp, "Save address list");
            }
        }
    }
}
