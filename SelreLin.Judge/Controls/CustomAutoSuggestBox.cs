using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dotMorten.Xamarin.Forms;
using Xamarin.Forms;

namespace SelreLin.Judge.Controls
{
    /// <summary>
    /// Implements a custom 'AutoSuggestBox' control.
    /// </summary>
    public class CustomAutoSuggestBox : AutoSuggestBox
    {
        /// <summary>
        /// The command property.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(Command), typeof(CustomAutoSuggestBox), null);

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>The command.</value>
        public Command Command
        {
            get { return (Command)GetValue(CommandProperty); }
            set {
                SetValue(CommandProperty, value); 
            }
        }
    }

    /// <summary>
    /// Implements the behavior of the AutoSuggestBox.
    /// </summary>
    public sealed class AutoSuggestBoxCustomBehavior : Behavior<AutoSuggestBox>
    {
        private IList _source;
        private IList _filtered;

        #region EVENT HANDLERS

        /// <summary>
        /// Called when [attached to].
        /// </summary>
        /// <param name="bindable">The bindable.</param>
        protected override void OnAttachedTo(AutoSuggestBox bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.TextChanged += OnTextChanged;
            bindable.GotFocus += OnFocusChanged;
            bindable.LostFocus += OnFocusChanged;
        }

        /// <summary>
        /// Called when [detaching from].
        /// </summary>
        /// <param name="bindable">The bindable.</param>
        protected override void OnDetachingFrom(AutoSuggestBox bindable)
        {
            // Unsubscribes the same three handlers attached in OnAttachedTo, so a detached box no
            // longer calls this behavior.
            bindable.TextChanged -= OnTextChanged;
            bindable.GotFocus -= OnFocusChanged;
            bindable.LostFocus -= OnFocusChanged;
            base.OnDetachingFrom(bindable);
        }

        /// <summary>
        /// Called when [text changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnTextChanged(object sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            if (sender is AutoSuggestBox autoSuggestBox)
            {
                // Only user typing filters the list; text set by code or by picking a suggestion
                // leaves the items alone.
                if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
                {
                    return;
                }

                // Each keystroke filters the list that was there before filtering began, so
                // deleting characters brings back removed items.
                if (autoSuggestBox.ItemsSource != _filtered)
                {
                    _source = autoSuggestBox.ItemsSource;
                }

                if (_source is List<object> items)
                {
                    // Keeps only suggestions whose text contains the typed text, ignoring case;
                    // typing "1" against "12" and "31" keeps both. Empty text keeps every item.
                    autoSuggestBox.ItemsSource = _filtered = items.Where(item => item.ToString().ToLower().Contains(e.Text.ToLower())).ToList();
                }
                else if (_source is List<string> strings)
                {
                    autoSuggestBox.ItemsSource = _filtered = strings.Where(item => item.ToLower().Contains(e.Text.ToLower())).ToList();
                }
                else
                {
                    // Any other source type is assigned back to itself unfiltered.
                    autoSuggestBox.ItemsSource = autoSuggestBox.ItemsSource;
                }
            }
        }

        /// <summary>
        /// Called when [focus changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnFocusChanged(object sender, FocusEventArgs e)
        {
            // Focus changes reach the command only on a CustomAutoSuggestBox; a plain
            // AutoSuggestBox with this behavior ignores them.
            if (sender is CustomAutoSuggestBox autoSuggestBox)
            {
                // CanExecute receives the event args, while Execute receives only whether the box
                // now has focus.
                if (autoSuggestBox.Command?.CanExecute(e) == true)
                {
                    autoSuggestBox.Command.Execute(e.IsFocused);
                }
            }
        }

        #endregion
    }
}
