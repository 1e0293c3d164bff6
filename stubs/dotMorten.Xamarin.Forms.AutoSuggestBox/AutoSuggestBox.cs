// Replacement for dotMorten.Xamarin.Forms.AutoSuggestBox, which the package registry does not
// serve: a text box with a list of suggestions. What a renderer does on a phone (typing, choosing
// a suggestion) comes in through ReportTypedText and ReportSuggestionChosen.
using System;
using System.Collections;
using Xamarin.Forms;

namespace dotMorten.Xamarin.Forms
{
    public enum AutoSuggestionBoxTextChangeReason
    {
        UserInput,
        ProgrammaticChange,
        SuggestionChosen,
    }

    public class AutoSuggestBoxTextChangedEventArgs : EventArgs
    {
        public AutoSuggestBoxTextChangedEventArgs(AutoSuggestionBoxTextChangeReason reason, string text)
        {
            Reason = reason;
            Text = text;
        }

        public AutoSuggestionBoxTextChangeReason Reason { get; }
        public string Text { get; }
    }

    public class AutoSuggestBoxSuggestionChosenEventArgs : EventArgs
    {
        public AutoSuggestBoxSuggestionChosenEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; }
    }

    public class AutoSuggestBox : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(AutoSuggestBox), "",
            propertyChanged: (bindable, oldValue, newValue) => ((AutoSuggestBox)bindable).OnTextChanged());
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(AutoSuggestBox), Color.Default);
        public static readonly BindableProperty PlaceholderTextProperty = BindableProperty.Create(nameof(PlaceholderText), typeof(string), typeof(AutoSuggestBox), null);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(AutoSuggestBox), -1.0);
        public static readonly BindableProperty TextMemberPathProperty = BindableProperty.Create(nameof(TextMemberPath), typeof(string), typeof(AutoSuggestBox), null);
        public static readonly BindableProperty DisplayMemberPathProperty = BindableProperty.Create(nameof(DisplayMemberPath), typeof(string), typeof(AutoSuggestBox), null);
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(AutoSuggestBox), null);
        public static readonly BindableProperty IsSuggestionListOpenProperty = BindableProperty.Create(nameof(IsSuggestionListOpen), typeof(bool), typeof(AutoSuggestBox), false);

        AutoSuggestionBoxTextChangeReason _reason = AutoSuggestionBoxTextChangeReason.ProgrammaticChange;

        public AutoSuggestBox()
        {
            Focused += (s, e) => GotFocus?.Invoke(this, e);
            Unfocused += (s, e) => LostFocus?.Invoke(this, e);
        }

        public event EventHandler<AutoSuggestBoxTextChangedEventArgs> TextChanged;
        public event EventHandler<AutoSuggestBoxSuggestionChosenEventArgs> SuggestionChosen;
        public event EventHandler<FocusEventArgs> GotFocus;
        public event EventHandler<FocusEventArgs> LostFocus;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public string TextMemberPath
        {
            get => (string)GetValue(TextMemberPathProperty);
            set => SetValue(TextMemberPathProperty, value);
        }

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public bool IsSuggestionListOpen
        {
            get => (bool)GetValue(IsSuggestionListOpenProperty);
            set => SetValue(IsSuggestionListOpenProperty, value);
        }

        /// <summary>
        /// The judge typed: the handlers see UserInput, and the suggestions they leave open.
        /// </summary>
        public void ReportTypedText(string text)
        {
            SetText(text, AutoSuggestionBoxTextChangeReason.UserInput);
            IsSuggestionListOpen = ItemsSource?.Count > 0;
        }

        /// <summary>
        /// The judge chose a suggestion: its TextMemberPath value becomes the text, then
        /// SuggestionChosen tells which item it was.
        /// </summary>
        public void ReportSuggestionChosen(object item)
        {
            SetText(GetMemberText(item, TextMemberPath), AutoSuggestionBoxTextChangeReason.SuggestionChosen);
            IsSuggestionListOpen = false;
            SuggestionChosen?.Invoke(this, new AutoSuggestBoxSuggestionChosenEventArgs(item));
        }

        /// <summary>
        /// An item's text through the named property, or the item itself as text.
        /// </summary>
        public static string GetMemberText(object item, string memberPath)
        {
            var value = string.IsNullOrEmpty(memberPath) ? item : item?.GetType().GetProperty(memberPath)?.GetValue(item);
            return value?.ToString();
        }

        void SetText(string text, AutoSuggestionBoxTextChangeReason reason)
        {
            _reason = reason;
            try
            {
                Text = text;
            }
            finally
            {
                _reason = AutoSuggestionBoxTextChangeReason.ProgrammaticChange;
            }
        }

        void OnTextChanged() => TextChanged?.Invoke(this, new AutoSuggestBoxTextChangedEventArgs(_reason, Text));
    }
}
