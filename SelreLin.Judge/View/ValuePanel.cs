/*
 * A generic content view that exposes a two-way bindable Value of type T and a ClearOnNext flag.
 * Changes to Value are routed through a static callback to the virtual OnValueChange, so
 * subclasses can react to both the old and new values. Setting Value through the CLR property also
 * resets ClearOnNext to false.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge.View
{
    public class ValuePanel<T> : ContentView
    {
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(
                nameof(Value),
                typeof(T),
                typeof(ValuePanel<T>),
                defaultValue: default(T),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: OnValueChange);

        public static readonly BindableProperty ClearOnNextProperty =
            BindableProperty.Create(
                nameof(ClearOnNext),
                typeof(bool),
                typeof(ValuePanel<T>),
                defaultValue: false,
                defaultBindingMode: BindingMode.TwoWay);

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set
            {
                SetValue(ValueProperty, value);
                // Only assignments through this setter reset the flag; a binding writes through
                // SetValue directly and leaves ClearOnNext unchanged.
                ClearOnNext = false;
            }
        }

        public bool ClearOnNext
        {
            get { return (bool)GetValue(ClearOnNextProperty); }
            set
            {
                SetValue(ClearOnNextProperty, value);
            }
        }

        /// <summary>
        /// Bridges the framework's untyped callback to the typed overload by casting both values to
        /// T.
        /// </summary>
        private static void OnValueChange(BindableObject bindable, object oldValue, object newValue)
        {
            ((ValuePanel<T>)bindable).OnValueChange((T)oldValue, (T)newValue);
        }

        protected virtual void OnValueChange(T oldValue, T newValue)
        {
        }
    }
}
