/*
 * Shows a panel for entering one competitor's body and ski measurements and works out a minimum
 * weight from height and ski length. Competitors come from the bound CompetitorItems and are
 * picked by typing with suggestions or by stepping with previous/next buttons, and each choice is
 * written to MeasurementsItem.Competitor. Events from the MainVM binding context clear the fields
 * or reload the competitor after the competition is updated. The weight is recomputed whenever the
 * height or ski text or the chosen competitor changes.
 */
using Rg.Plugins.Popup.Extensions;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SelreLin.Judge.Controls;
using SelreLin.Judge.Helpers;
using SelreLin.Judge.Net;
using SelreLin.Judge.ViewModel;
using SelreLin.AppResources;

namespace SelreLin.Judge.View
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MeasurementsPanel : ContentView
	{
		public static readonly BindableProperty ClearOnNextProperty = BindableProperty.Create(nameof(ClearOnNext), typeof(bool), typeof(MeasurementsPanel), false);
		public static readonly BindableProperty CompetitorItemsProperty = BindableProperty.Create(nameof(CompetitorItems), typeof(System.Collections.IEnumerable), typeof(MeasurementsPanel), null);
		public static readonly BindableProperty UpdateCommandProperty = BindableProperty.Create(nameof(UpdateCommand), typeof(ICommand), typeof(MeasurementsPanel), null);
		public bool ClearOnNext
		{
			get { return (bool)GetValue(ClearOnNextProperty); }
			set { SetValue(ClearOnNextProperty, value); }
		}
		public System.Collections.IEnumerable CompetitorItems
		{
			get { return (System.Collections.IEnumerable)GetValue(CompetitorItemsProperty); }
			set { SetValue(CompetitorItemsProperty, value); }
		}
		public ICommand UpdateCommand
		{
			get { return (ICommand)GetValue(UpdateCommandProperty); }
			set { SetValue(UpdateCommandProperty, value); }
		}

		public static readonly BindableProperty MeasurementsItemProperty = BindableProperty.Create(nameof(MeasurementsItem), typeof(MeasurementsItem), typeof(MeasurementsPanel), null);
		public MeasurementsItem MeasurementsItem
		{
			get { return (MeasurementsItem)GetValue(MeasurementsItemProperty); }
			set { SetValue(MeasurementsItemProperty, value); }
		}

		public MeasurementsPanel()
		{
			InitializeComponent();

			// Only these two entries feed the weight formula, so only their edits trigger a
			// recompute.
			entryHeight.TextChanged += (s, e) => UpdateMinimumHeight();
			entrySkis.TextChanged += (s, e) => UpdateMinimumHeight();

			btnPrev.Source = ImageSource.FromResource("SelreLin.AppResources.left.png", Assembly.GetAssembly(typeof(Resources)));
			btnNext.Source = ImageSource.FromResource("SelreLin.AppResources.right.png", Assembly.GetAssembly(typeof(Resources)));

			// Sizes the arrow buttons and the competitor box to the comment entry's height, with
			// the arrows at 0.8 of that height in width, so the row stays aligned.
			LayoutChanged += (s, e) =>
			{
				btnNext.HeightRequest = 
					btnPrev.HeightRequest = 
					txtCompetitor.HeightRequest = entryComment.Height;

				btnNext.WidthRequest = 
					btnPrev.WidthRequest = entryComment.Height * 0.8;
			};
		}
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// BindingContext must be a MainVM; the cast and the subscriptions below rely on it.
			MainVM ctx = (MainVM)BindingContext;
			ctx.ClearOnNextChanged += Context_ClearOnNextChanged;
			ctx.Clear += Context_Clear;
			ctx.UpdatedCompetition += Context_UpdatedCompetition;
			UpdateMinimumHeight();
		}
		private void TxtCompetitor_Unfocused(object sender, FocusEventArgs e)
		{
			txtCompetitor.ItemsSource = null;
			txtCompetitor.IsSuggestionListOpen = false;
		}
		private void TxtCompetitor_TextChanged(object sender, dotMorten.Xamarin.Forms.AutoSuggestBoxTextChangedEventArgs e)
		{
			// Suggestions and the exact-name lookup run only for user input; text set from code,
			// such as in SetCompetitor, skips them.
			if (e.Reason == dotMorten.Xamarin.Forms.AutoSuggestionBoxTextChangeReason.UserInput)
			{
				// The list of suggestions is built in the TextChanged event. We suppress AutoSuggestBox's builtin filtering.
				UpdateItems();

				// set the competitor in the measurement item. If there is a competitor with the given name, we set it. Otherwise, we clear it.
				// That is necessary because changing the name of a competitor should clear all measurements left by that competitor.
				MeasurementsItem.Competitor = CompetitorItems?.Cast<JudgeCompetitor>().FirstOrDefault(x => x.DisplayName == txtCompetitor.Text);
			}

			// This runs for any change reason, and Clear resets ClearOnNext, so the entries are
			// wiped once per time the flag is set.
			if (ClearOnNext) Clear();
		}
		private void TxtCompetitor_SuggestionChosen(object sender, dotMorten.Xamarin.Forms.AutoSuggestBoxSuggestionChosenEventArgs args)
		{
			MeasurementsItem.Competitor = args.SelectedItem as JudgeCompetitor;
		}
		/// <summary>
		/// Update the <see cref="txtCompetitor"/>'s <see cref="AutoSuggestBox.ItemsSource"/> to contain all <see cref="CompetitorItems"/> whose <see cref="JudgeCompetitor.DisplayName"/>
		/// contains the current text of the <see cref="txtCompetitor"/> (case-insensitive).
		/// </summary>
		private void UpdateItems()
		{
			if (CompetitorItems == null)
			{
				txtCompetitor.ItemsSource = null;
				return;
			}

			// Query all items in a list that contain the given TxtCompetitor Text.
			var matches = CompetitorItems.Cast<JudgeCompetitor>().Where(x => (x.DisplayName ?? "").ToLower().Contains(txtCompetitor.Text.ToLower()));

			// ToList takes a snapshot; a deferred query would read the box's text again each time
			// it is enumerated.
			txtCompetitor.ItemsSource = matches.ToList();
		}

		private void Context_ClearOnNextChanged(object sender, EventArgs e)
		{
		}
		private void Context_Clear(object sender, EventArgs e)
		{
			Clear();
			SetCompetitor(null);
		}
		private void Context_UpdatedCompetition(object sender, EventArgs e)
		{
			// Takes the competitor instance already held, or the first listed one, before the
			// reset below clears it.
			JudgeCompetitor current = MeasurementsItem.Competitor ?? CompetitorItems.Cast<JudgeCompetitor>().FirstOrDefault();
			
			// clear all items
			SetCompetitor(null);
			// Going through null first makes this a fresh assignment even when current is the
			// instance that was already set.
			SetCompetitor(current);
		}
		private void UpdateButton_Clicked(object sender, EventArgs e)
		{
			MainVM vm = (MainVM)BindingContext;
			vm.UpdateCompetitionCommand.Execute(null);
		}
		private void ResultsButton_Clicked(object sender, EventArgs e)
		{
			MainVM vm = (MainVM)BindingContext;
			Navigation.PushPopupAsync(new MeasurementsPopup(vm));
		}

		private void Previous_Clicked(object sender, EventArgs e)
		{
			// Descending order makes NextCompetitor step backwards through the list.
			var competitors = CompetitorItems?.Cast<JudgeCompetitor>().OrderByDescending(x => x.Order);
			NextCompetitor(competitors);
		}
		private void Next_Clicked(object sender, EventArgs e)
		{
			var competitors = CompetitorItems?.Cast<JudgeCompetitor>().OrderBy(x => x.Order);
			NextCompetitor(competitors);
		}
		/// <summary>
		/// Clear the values entered for height, etc., but not the competitor.
		/// </summary>
		private void Clear()
		{
			entryArm.Text = string.Empty;
			entryCrotch.Text = string.Empty;
			entryFoot.Text = string.Empty;
			entryHeight.Text = string.Empty;
			entryNeck.Text = string.Empty;
			entrySkis.Text = string.Empty;
			entryComment.Text = string.Empty;

			// Resetting the flag stops the next text change from clearing again.
			ClearOnNext = false;
		}
		private void NextCompetitor(IOrderedEnumerable<JudgeCompetitor> competitors)
		{
			// Does nothing when the list is null or empty.
			if (competitors == null || competitors.Count() == 0) return;

			if (MeasurementsItem.Competitor == null)
			{
				SetCompetitor(competitors.First());
			}
			else
			{
				// Finds the selected competitor by bib and takes the one after it. For orders 1,
				// 2, 3 with order 3 selected, nothing follows, so the selection is cleared; a bib
				// missing from the list also clears it.
				var nextCompetitor = competitors.SkipWhile(x => x.Bib != MeasurementsItem.Competitor?.Bib).Skip(1).FirstOrDefault();
				SetCompetitor(nextCompetitor);
			}
		}
		private void SetCompetitor(JudgeCompetitor competitor)
		{
			if (competitor == null)
			{
				MeasurementsItem.Competitor = null;
				txtCompetitor.Text = "";
			}
			else
			{
				MeasurementsItem.Competitor = competitor;
				txtCompetitor.Text = competitor.DisplayName;
			}

			// The placeholder weight depends on the competitor's stored values, so it is refreshed
			// here.
			UpdateMinimumHeight();
		}
		private void UpdateMinimumHeight()
		{
			// Text shows the weight from typed values and Placeholder the one from stored values,
			// so the placeholder is seen while the text is null. "0.##" prints 64.0 as "64".
			txtMinimumWeight.Text = GetMinimumWeight()?.ToString("0.##");
			txtMinimumWeight.Placeholder = GetDefaultMinimumWeight()?.ToString("0.##");
		}
		private decimal? GetMinimumWeight()
		{
			decimal? height = null;
			decimal? skiLength = null;

			// AllowDecimalPoint alone rejects signs, spaces and group separators; the separator
			// comes from the current culture.
			if (decimal.TryParse(entryHeight.Text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out decimal h)) height = h;
			if (decimal.TryParse(entrySkis.Text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out decimal s)) skiLength = s;

			// With neither entry parsed the typed weight is null and only the placeholder shows.
			if (height == null && skiLength == null) return null;

			// A missing typed value falls back to the competitor's stored one. With "180" typed
			// and no ski entry, stored Skis of 240 are used.
			height ??= MeasurementsItem?.Competitor?.Height;
			skiLength ??= MeasurementsItem?.Competitor?.Skis;

			return GetMinimumWeight(height, skiLength);
		}
		private decimal? GetDefaultMinimumWeight()
		{
			JudgeCompetitor competitor = MeasurementsItem?.Competitor;
			if (competitor == null) return null;

			return GetMinimumWeight(competitor.Height, competitor.Skis);
		}
		private static decimal? GetMinimumWeight(decimal? height, decimal? skiLength)
		{
			if (height == null || skiLength == null)
			{
				return null;
			}

			// Example: height 180, skis 240 gives 239.5 / 180 * 100 = 133.06, rounded up to the
			// next half as 133.5.
			const decimal discount = 0.5M;
			decimal percentage = (skiLength.Value - discount) / height.Value * 100M; // discount to interpret varying ski length
			percentage = Math.Ceiling(percentage * 2M) / 2M; // approximate the measurement performed with the ski gauge

			// In the example, 133.5 becomes 140.
			if (percentage == 133.5M) percentage = 140M; // special case defined by FIS

			// For 140 this gives 0.25 * 6 + 18.25 = 19.75.
			decimal baseWeightPercentage = 0.25M * (percentage - 134M) + 18.25M; // (18.25 * h + 0.25 * h * (x - 134)) / (100 * h): e.g. FIS 2021 rule 451, table 8
			// The base percentage is applied to height squared over 10000: 3.24 * 19.75 = 63.99,
			// which rounds to 64.0 below.
			decimal rawWeight = height.Value * height.Value / 10000M * baseWeightPercentage;
			decimal weight = decimal.Round(rawWeight, 1, MidpointRounding.AwayFromZero);

			return weight.Clamp(35.8M, 84M); // Cap the result at its lower and upper boundaries: FIS 2021 rule 451 para 8.3.2
		}
	}
}
