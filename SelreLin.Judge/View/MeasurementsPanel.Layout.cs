/*
 * Builds the measurements panel's view tree in code: a row of two action buttons, a competitor
 * search box with previous and next arrows, and grids of labelled entries. Each numeric
 * measurement entry binds its text to the matching MeasurementsItem value and its placeholder to
 * the competitor's stored value, so an empty field shows the competitor's figure. The minimum
 * weight entry is read-only and has no binding.
 */
using dotMorten.Xamarin.Forms;
using SelreLin.Judge.Controls;
using SelreLin.Judge.Extensions;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge.View
{
    public partial class MeasurementsPanel : ContentView
    {
        #region Fields

        private string _searchString;
        Xamarin.Forms.Color oldColor;

        private CustomAutoSuggestBox txtCompetitor;
        private ImageButton btnPrev;
        private ImageButton btnNext;
        private Entry entrySkis;
        private Entry entryHeight;
        private Entry txtMinimumWeight;
        private Entry entryCrotch;
        private Entry entryNeck;
        private Entry entryMeasuredBy;
        private Entry entryArm;
        private Entry entryFoot;
        private Entry entryComment;

        #endregion

        #region Properties

        public bool NeedMeasurementsUpdate { get; set; }
        public bool NeedHeightAndSkiUpdate { get; set; }

        #endregion
        #region Layout

        /// <summary>
        /// Builds the panel: action buttons, competitor search and the measurement fields.
        /// </summary>
        private void InitializeComponent()
        {
            var rootLayout = new StackLayout();

            // Action buttons
            var buttonsGrid = new Grid();
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var updateButton = new Button
            {
                Style = GetResource<Style>("SmallButtonStyle"),
                Text = Translate("Update")
            };
            Grid.SetColumn(updateButton, 0);
            updateButton.Clicked += UpdateButton_Clicked;
            buttonsGrid.Children.Add(updateButton);

            var savedMeasurementsButton = new Button
            {
                Style = GetResource<Style>("SmallButtonStyle"),
                Text = Translate("SavedMeasurements")
            };
            Grid.SetColumn(savedMeasurementsButton, 1);
            savedMeasurementsButton.Clicked += ResultsButton_Clicked;
            buttonsGrid.Children.Add(savedMeasurementsButton);

            rootLayout.Children.Add(buttonsGrid);

            // Competitor search
            rootLayout.Children.Add(CreateFieldLabel("Competitor"));

            var competitorGrid = new Grid();
            competitorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            competitorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            competitorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            txtCompetitor = new CustomAutoSuggestBox
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = GetResource<Color>("TextColor"),
                TextMemberPath = "DisplayName",
                DisplayMemberPath = "DisplayName"
            };
            txtCompetitor.Unfocused += TxtCompetitor_Unfocused;
            txtCompetitor.TextChanged += TxtCompetitor_TextChanged;
            txtCompetitor.SuggestionChosen += TxtCompetitor_SuggestionChosen;
            competitorGrid.Children.Add(txtCompetitor);

            btnPrev = new ImageButton { Style = GetResource<Style>("ArrowButtonStyle") };
            Grid.SetColumn(btnPrev, 1);
            btnPrev.Clicked += Previous_Clicked;
            competitorGrid.Children.Add(btnPrev);

            btnNext = new ImageButton { Style = GetResource<Style>("ArrowButtonStyle") };
            Grid.SetColumn(btnNext, 2);
            btnNext.Clicked += Next_Clicked;
            competitorGrid.Children.Add(btnNext);

            rootLayout.Children.Add(competitorGrid);

            // Skis, height and minimum weight
            var mainMeasurementsGrid = new Grid();
            mainMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            mainMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            mainMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            mainMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            mainMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var skisLayout = new StackLayout();
            Grid.SetColumn(skisLayout, 0);
            skisLayout.Children.Add(CreateFieldLabel("Skis"));
            entrySkis = CreateNumericEntry("MeasurementsItem.Skis", "MeasurementsItem.Competitor.Skis");
            skisLayout.Children.Add(entrySkis);
            mainMeasurementsGrid.Children.Add(skisLayout);

            var heightLayout = new StackLayout();
            Grid.SetColumn(heightLayout, 2);
            heightLayout.Children.Add(CreateFieldLabel("Height"));
            entryHeight = CreateNumericEntry("MeasurementsItem.Height", "MeasurementsItem.Competitor.Height");
            heightLayout.Children.Add(entryHeight);
            mainMeasurementsGrid.Children.Add(heightLayout);

            var minimumWeightLayout = new StackLayout();
            Grid.SetColumn(minimumWeightLayout, 4);
            minimumWeightLayout.Children.Add(CreateFieldLabel("MinWeight"));
            txtMinimumWeight = new Entry
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                Keyboard = Keyboard.Numeric,
                IsReadOnly = true
            };
            txtMinimumWeight.Behaviors.Add(new NumericValidationBehavior());
            minimumWeightLayout.Children.Add(txtMinimumWeight);
            mainMeasurementsGrid.Children.Add(minimumWeightLayout);

            rootLayout.Children.Add(mainMeasurementsGrid);

            // Body measurements
            var bodyMeasurementsGrid = new Grid();
            bodyMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            bodyMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            bodyMeasurementsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var leftLayout = new StackLayout();
            leftLayout.Children.Add(CreateFieldLabel("Crotch"));
            entryCrotch = CreateNumericEntry("MeasurementsItem.Crotch", "MeasurementsItem.Competitor.Crotch");
            leftLayout.Children.Add(entryCrotch);
            leftLayout.Children.Add(CreateFieldLabel("Neck"));
            entryNeck = CreateNumericEntry("MeasurementsItem.Neck", "MeasurementsItem.Competitor.Neck");
            leftLayout.Children.Add(entryNeck);
            leftLayout.Children.Add(CreateFieldLabel("MeasuredBy"));
            entryMeasuredBy = new Entry { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)) };
            entryMeasuredBy.SetBinding(Entry.TextProperty, new Binding("MeasurementsItem.MeasuredBy"));
            leftLayout.Children.Add(entryMeasuredBy);
            bodyMeasurementsGrid.Children.Add(leftLayout);

            var rightLayout = new StackLayout();
            Grid.SetColumn(rightLayout, 2);
            rightLayout.Children.Add(CreateFieldLabel("Arm"));
            entryArm = CreateNumericEntry("MeasurementsItem.Arm", "MeasurementsItem.Competitor.Arm");
            rightLayout.Children.Add(entryArm);
            rightLayout.Children.Add(CreateFieldLabel("Foot"));
            entryFoot = CreateNumericEntry("MeasurementsItem.Foot", "MeasurementsItem.Competitor.Foot");
            rightLayout.Children.Add(entryFoot);
            rightLayout.Children.Add(CreateFieldLabel("Comment"));
            entryComment = new Entry { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)) };
            entryComment.SetBinding(Entry.TextProperty, new Binding("MeasurementsItem.Comment"));
            entryComment.SetBinding(Entry.PlaceholderProperty, new Binding("MeasurementsItem.Competitor.Comment"));
            rightLayout.Children.Add(entryComment);
            bodyMeasurementsGrid.Children.Add(rightLayout);

            rootLayout.Children.Add(bodyMeasurementsGrid);

            Content = rootLayout;
        }

        private static Label CreateFieldLabel(string textKey)
        {
            return new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Style = GetResource<Style>("HighlightedLabelStyle"),
                Text = Translate(textKey)
            };
        }

        private static Entry CreateNumericEntry(string valuePath, string placeholderPath)
        {
            var entry = new Entry
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                Keyboard = Keyboard.Numeric
            };
            entry.SetBinding(Entry.TextProperty, new Binding(valuePath));
            // The format keeps at most two decimals and drops trailing zeros: 180.0 shows as "180"
            // and 72.456 shows as "72.46".
            entry.SetBinding(Entry.PlaceholderProperty, new Binding(placeholderPath, stringFormat: "{0:0.##}"));
            entry.Behaviors.Add(new NumericValidationBehavior());
            return entry;
        }

        private static string Translate(string key)
        {
            // No service provider is passed, and the "as" cast yields null if the result is not a
            // string.
            return new TranslateExtension { Text = key }.ProvideValue(null) as string;
        }

        private static T GetResource<T>(string key)
        {
            // A missing key or a resource of another type throws rather than returning a default.
            return (T)Application.Current.Resources[key];
        }

        #endregion
    }
}
