/*
 * Drives an equipment-control entry form: the judge picks a competitor through an auto-suggest
 * box, a round, a reason and one of four flags, and each choice is written into the bound
 * EquipmentControlItem. The binding context is cast to MainVM, whose ClearOnNextChanged, Clear and
 * UpdatedCompetition events clear the form or pick a competitor again. ClearOnNext marks an entry
 * as already sent. While it is set, the chosen flag shows in green, any change to the competitor
 * text clears flag and reason, and a round or reason edit restores normal colors. All four flag
 * buttons go through SetFlag, which writes the item's flag and recolors every button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using dotMorten.Xamarin.Forms;
using SelreLin.Judge.Net;
using SelreLin.Judge.ViewModel;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EquipmentControlPanel : ContentView
    {
        /// <summary>
        /// Starts false. Clear, the flag buttons and ResetClearOnNext set it back to false; it is
        /// only set true through binding.
        /// </summary>
        public static readonly BindableProperty ClearOnNextProperty =
            BindableProperty.Create("ClearOnNext", typeof(bool),
                typeof(EquipmentControlPanel), false, BindingMode.OneWay);

        /// <summary>
        /// Every use casts the elements to JudgeCompetitor, so any other element type throws
        /// InvalidCastException.
        /// </summary>
        public static readonly BindableProperty CompetitorItemsProperty =
            BindableProperty.Create("CompetitorItems", typeof(IEnumerable),
                typeof(EquipmentControlPanel), null, BindingMode.TwoWay);

        public static readonly BindableProperty RoundItemsProperty =
            BindableProperty.Create("RoundItems", typeof(IEnumerable),
                typeof(EquipmentControlPanel), null, BindingMode.TwoWay);

        public static readonly BindableProperty UpdateCommandProperty =
            BindableProperty.Create("UpdateCommand", typeof(ICommand),
                typeof(EquipmentControlPanel), null, BindingMode.TwoWay);

        /// <summary>
        /// Most handlers dereference this without a null check, so it must be bound before the user
        /// edits the form or the view model raises its events.
        /// </summary>
        public static readonly BindableProperty EquipmentControlItemProperty =
            BindableProperty.Create("EquipmentControlItem", typeof(EquipmentControlItem),
                typeof(EquipmentControlPanel), null, BindingMode.OneWay);

        /// <summary>
        /// Taken from btnFlag1's background after InitializeComponent, so the unselected color is
        /// whatever the XAML gives that button.
        /// </summary>
        private Color _disabledColor;
        private Color _enabledColor;
        /// <summary>
        /// Green, used only while ClearOnNext is set, to mark the flag that was sent.
        /// </summary>
        private Color _sentColor;

        public EquipmentControlPanel()
        {
            InitializeComponent();

            // Both arrow images are embedded resources in the assembly that holds
            // AppResources.Resources.
            btnPrev.Source = ImageSource.FromResource("SelreLin.AppResources.left.png", Assembly.GetAssembly(typeof(AppResources.Resources)));
            btnNext.Source = ImageSource.FromResource("SelreLin.AppResources.right.png", Assembly.GetAssembly(typeof(AppResources.Resources)));

            // Editing round or reason after a send continues the entry rather than starting a new
            // one, so only the sent state is dropped.
            pickRound.SelectedIndexChanged += (s, e) =>
            {
                ResetClearOnNext();
            };

            txtReason.TextChanged += (s, e) =>
            {
                ResetClearOnNext();
            };

            // Must run before SetFlag, which reads these colors. The item is still unbound here,
            // so SetFlag only highlights the OK button.
            _disabledColor = btnFlag1.BackgroundColor;
            _enabledColor = new Color(0.216, 0.455, 0.659);
            _sentColor = new Color(0, 0.5, 0);
            SetFlag(EquipmentFlag.OK);

            // Keeps the arrows and competitor box as tall as the reason box, with arrows at 0.8 of
            // that height; for example, height 40 gives width 32.
            LayoutChanged += (s, e) =>
            {
                btnPrev.HeightRequest = btnNext.HeightRequest = txtCompetitor.HeightRequest = txtReason.Height;
                btnPrev.WidthRequest = btnNext.WidthRequest = txtReason.Height * 0.8;
            };
        }

        public bool ClearOnNext
        {
            get { return (bool)GetValue(ClearOnNextProperty); }
            set { SetValue(ClearOnNextProperty, value); }
        }

        public IEnumerable CompetitorItems
        {
            get { return (IEnumerable)GetValue(CompetitorItemsProperty); }
            set { SetValue(CompetitorItemsProperty, value); }
        }

        public IEnumerable RoundItems
        {
            get { return (IEnumerable)GetValue(RoundItemsProperty); }
            set { SetValue(RoundItemsProperty, value); }
        }

        public ICommand UpdateCommand
        {
            get { return (ICommand)GetValue(UpdateCommandProperty); }
            set { SetValue(UpdateCommandProperty, value); }
        }

        public EquipmentControlItem EquipmentControlItem
        {
            get { return (EquipmentControlItem)GetValue(EquipmentControlItemProperty); }
            set { SetValue(EquipmentControlItemProperty, value); }
        }

        /// <summary>
        /// Builds a new array on each read; it becomes the reason box's suggestion list while
        /// typing.
        /// </summary>
        public string[] StandardReasons =>
            new[]
            {
                AppResources.Resources.Crotch, AppResources.Resources.Suit, AppResources.Resources.Skis, AppResources.Resources.RedLight, AppResources.Resources.Bib, AppResources.Resources.Other,
            };

        /// <summary>
        /// The context must be a MainVM or the cast throws. Each call adds the three handlers again
        /// without removing earlier ones.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var context = (MainVM)BindingContext;
            context.ClearOnNextChanged += Context_ClearOnNextChanged;
            context.Clear += Context_Clear;
            context.UpdatedCompetition += Context_UpdatedCompetition;
        }

        /// <summary>
        /// Dropping the items closes the list so stale matches don't reappear on refocus.
        /// </summary>
        private void TxtCompetitor_Unfocused(object sender, FocusEventArgs e)
        {
            txtCompetitor.ItemsSource = null;
            txtCompetitor.IsSuggestionListOpen = false;
        }

        private void TxtCompetitor_TextChanged(object sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // Only typed text refilters and resolves the competitor, by exact DisplayName match
            // (no match gives null). Text set by SetCompetitor skips this, so the chosen
            // competitor is kept.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                UpdateItems();
                EquipmentControlItem.Competitor = CompetitorItems?.Cast<JudgeCompetitor>().FirstOrDefault(x => x.DisplayName == txtCompetitor.Text);
            }

            // Runs for any text change, so after a send the first competitor change, typed or set
            // by the arrow buttons, resets flag and reason.
            if (ClearOnNext)
            {
                Clear();
            }
        }

        private void TxtCompetitor_SuggestionChosen(object sender, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            // A selected item that is not a JudgeCompetitor leaves the competitor null.
            EquipmentControlItem.Competitor = args.SelectedItem as JudgeCompetitor;
        }

        private void TxtReason_Unfocused(object sender, FocusEventArgs e)
        {
            txtReason.ItemsSource = null;
            txtReason.IsSuggestionListOpen = false;
        }

        /// <summary>
        /// Suggestions appear only while typing, but the reason is stored on every change,
        /// including Clear's empty string.
        /// </summary>
        private void TxtReason_TextChanged(object sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                txtReason.ItemsSource = StandardReasons;
            }

            EquipmentControlItem.Reason = txtReason.Text;
        }

        private void UpdateItems()
        {
            if (CompetitorItems == null)
            {
                txtCompetitor.ItemsSource = null;
                return;
            }

            // Case-insensitive substring match; for example, "an" matches both "Anna" and "Jan",
            // and empty text matches everyone.
            var competitors = CompetitorItems.Cast<JudgeCompetitor>().Where(x => (x.DisplayName.ToLower() ?? "").Contains(txtCompetitor.Text.ToLower()));
            txtCompetitor.ItemsSource = competitors.ToList();
        }

        private void Context_ClearOnNextChanged(object sender, EventArgs e)
        {
            // After a send, the sent flag shows green and the others grey; otherwise the normal
            // selected colors come back.
            if (ClearOnNext && EquipmentControlItem != null)
            {
                btnFlag1.BackgroundColor = EquipmentControlItem.Flag == EquipmentFlag.OK ? _sentColor : _disabledColor;
                btnFlag2.BackgroundColor = EquipmentControlItem.Flag == EquipmentFlag.Advice ? _sentColor : _disabledColor;
                btnFlag3.BackgroundColor = EquipmentControlItem.Flag == EquipmentFlag.Warning ? _sentColor : _disabledColor;
                btnFlag4.BackgroundColor = EquipmentControlItem.Flag == EquipmentFlag.DSQ ? _sentColor : _disabledColor;
            }
            else
            {
                UpdateButtons();
            }
        }

        private void Context_Clear(object sender, EventArgs e)
        {
            // Flag, reason and sent state are reset before the competitor is emptied.
            Clear();
            SetCompetitor(null);
        }

        private void Context_UpdatedCompetition(object sender, EventArgs e)
        {
            // Keeps the current competitor, or falls back to the first listed one, which needs
            // CompetitorItems to be non-null.
            var competitor = EquipmentControlItem.Competitor ?? CompetitorItems.Cast<JudgeCompetitor>().FirstOrDefault();
            // Clearing first forces the text to change even when the same competitor is set again,
            // so the box shows its refreshed DisplayName.
            SetCompetitor(null);
            SetCompetitor(competitor);
            // Selects the first round only when none is chosen and at least one exists.
            if(EquipmentControlItem.Round == null && RoundItems.Cast<JudgeRound>().Count() > 0)
            {
                pickRound.SelectedIndex = 0;
            }
        }

        private void UpdateButton_Clicked(object sender, EventArgs e)
        {
            var context = (MainVM)BindingContext;
            // Uses MainVM's own command, not the bindable UpdateCommand.
            context.UpdateCompetitionCommand.Execute(null);
        }

        private void ResultsButton_Clicked(object sender, EventArgs e)
        {
            var context = (MainVM)BindingContext;
            Navigation.PushPopupAsync(new EquipmentControlPopup(context), true);
        }

        private void Previous_Clicked(object sender, EventArgs e)
        {
            // Reverse order lets NextCompetitor's step forward act as a step back.
            var competitors = CompetitorItems?.Cast<JudgeCompetitor>().OrderByDescending(x => x.Order);
            NextCompetitor(competitors);
        }

        private void Next_Clicked(object sender, EventArgs e)
        {
            var competitors = CompetitorItems?.Cast<JudgeCompetitor>().OrderBy(x => x.Order);
            NextCompetitor(competitors);
        }

        /// <summary>
        /// With no competitor selected, takes the first in the given order; otherwise takes the one
        /// after the current bib. Past the end, or if the bib isn't listed, the result is null and
        /// the selection clears; for example, orders 1, 2, 3 with 3 selected and Next gives null.
        /// </summary>
        private void NextCompetitor(IOrderedEnumerable<JudgeCompetitor> competitors)
        {
            if (competitors == null || competitors.Count() == 0)
            {
                return;
            }

            if (EquipmentControlItem.Competitor == null)
            {
                SetCompetitor(competitors.First());
            }
            else
            {
                SetCompetitor(competitors.SkipWhile(x => x.Bib != EquipmentControlItem.Competitor?.Bib).Skip(1).FirstOrDefault());
            }
        }

        private void Clear()
        {
            // Sets the item's flag directly, not through SetFlag, so the button colors are left as
            // they are.
            EquipmentControlItem.Flag = EquipmentFlag.OK;
            txtReason.Text = "";
            ClearOnNext = false;
        }

        private void SetCompetitor(JudgeCompetitor competitor)
        {
            // A null competitor empties both the item and the text box.
            if (competitor == null)
            {
                EquipmentControlItem.Competitor = null;
                txtCompetitor.Text = "";
            }
            else
            {
                EquipmentControlItem.Competitor = competitor;
                txtCompetitor.Text = competitor.DisplayName;
            }
        }

        private void Flag1_Clicked(object sender, EventArgs e)
        {
            SetFlag(EquipmentFlag.OK);
            // Picking a flag starts a fresh entry, so the sent state ends after the new flag is
            // applied.
            ClearOnNext = false;
        }

        private void Flag2_Clicked(object sender, EventArgs e)
        {
            SetFlag(EquipmentFlag.Advice);
            ClearOnNext = false;
        }

        private void Flag3_Clicked(object sender, EventArgs e)
        {
            SetFlag(EquipmentFlag.Warning);
            ClearOnNext = false;
        }

        private void Flag4_Clicked(object sender, EventArgs e)
        {
            SetFlag(EquipmentFlag.DSQ);
            ClearOnNext = false;
        }

        private void ResetClearOnNext()
        {
            // Acts only while sent: it repaints the stored flag in normal colors before clearing
            // the state.
            if (ClearOnNext)
            {
                UpdateButtons();
                ClearOnNext = false;
            }
        }

        private void UpdateButtons()
        {
            if (EquipmentControlItem != null)
            {
                SetFlag(EquipmentControlItem.Flag);
            }
        }

        private void SetFlag(EquipmentFlag flag)
        {
            // The item is null during construction; then only the colors change. Exactly one
            // button gets the selected color.
            if (EquipmentControlItem != null)
            {
                EquipmentControlItem.Flag = flag;
            }

            btnFlag1.BackgroundColor = flag == EquipmentFlag.OK ? _enabledColor : _disabledColor;
            btnFlag2.BackgroundColor = flag == EquipmentFlag.Advice ? _enabledColor : _disabledColor;
            btnFlag3.BackgroundColor = flag == EquipmentFlag.Warning ? _enabledColor : _disabledColor;
            btnFlag4.BackgroundColor = flag == EquipmentFlag.DSQ ? _enabledColor : _disabledColor;
        }
    }
}
