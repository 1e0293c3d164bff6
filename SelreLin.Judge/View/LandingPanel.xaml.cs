/*
 * Keeps a number from 1 to 6 as the panel's int value through six buttons and marks the matching
 * button by colour. Button font size follows the panel width. Events from the bound MainVM switch
 * the colouring between the selection colour and the sent colour, and reset the value.
 */
using SelreLin.Judge.ViewModel;
using System;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge.View
{
    [SuppressMessage("Style", "IDE1006:Benennungsstile", Justification = "Standard for Xamarin.Forms by using x:Name and Button.Pressed")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LandingPanel : ValuePanel<int>
    {
        private const double _minFontSize = 10;
        private const double _maxFontSize = 30;

        private Button[] _buttons;

        private Color _disabledColor;
        private Color _enabledColor;
        private Color _sentColor;

        public LandingPanel()
        {
            InitializeComponent();

            // Array order maps index i to value i + 1, which the colouring loops rely on.
            _buttons = new Button[] { btn1, btn2, btn3, btn4, btn5, btn6 };

            // Takes the unselected color from the XAML button style.
            _disabledColor = btn1.BackgroundColor;
            _enabledColor = new Color(0.216, 0.455, 0.659);
            _sentColor = new Color(0, 0.5, 0);

            SizeChanged += LandingPanel_SizeChanged;
        }

        private void LandingPanel_SizeChanged(object sender, EventArgs e)
        {
            // Width 400 gives 20; width 100 gives 5, raised to 10; width 800 gives 40, capped at
            // 30.
            double newFontSize = Width / 20;
            newFontSize = Math.Min(_maxFontSize, Math.Max(_minFontSize, newFontSize));
            foreach (Button b in _buttons)
                b.FontSize = newFontSize;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The binding context must be a MainVM, or the cast or the subscriptions throw.
            var context = (MainVM)BindingContext;
            context.ClearOnNextChanged += Context_ClearOnNextChanged;
            context.Clear += Context_Clear;
        }

        protected override void OnValueChange(int oldValue, int newValue)
        {
            // Recolours on value changes only while ClearOnNext is set; presses outside that mode
            // repaint through SetValue.
            if (ClearOnNext)
                UpdateButtons();
        }

        private void Context_ClearOnNextChanged(object sender, EventArgs e)
        {
            // In ClearOnNext mode the current value's button gets the sent colour instead of the
            // selection colour; Value 3 paints btn3 green and the rest unselected.
            if (ClearOnNext)
                for (int i = 0; i < _buttons.Length; i++)
                    _buttons[i].BackgroundColor = Value == i + 1 ? _sentColor : _disabledColor;
            else
                UpdateButtons();
        }

        private void Context_Clear(object sender, EventArgs e)
        {
            // Value 0 matches no button, since i + 1 runs from 1 to 6, so every button returns to
            // the unselected colour.
            Value = 0;
            UpdateButtons();
        }

        // IDE0060 über Value1_Pressed: Da die von ICommandSource und Button geforderte Signatur mit Controls aus der Xaml-Datei einher geht,
        // kann der zweite Parameter einer Pressed-Methode nicht einfach weggelassen werden.
#pragma warning disable IDE0060
        private void Value1_Pressed(object sender, EventArgs e) => SetValue(1);

        private void Value2_Pressed(object sender, EventArgs e) => SetValue(2);

        private void Value3_Pressed(object sender, EventArgs e) => SetValue(3);

        private void Value4_Pressed(object sender, EventArgs e) => SetValue(4);

        private void Value5_Pressed(object sender, EventArgs e) => SetValue(5);

        private void Value6_Pressed(object sender, EventArgs e) => SetValue(6);
#pragma warning restore IDE0060

        /// <summary>
        /// Stores first so UpdateButtons reads the new value.
        /// </summary>
        private void SetValue(int value)
        {
            Value = value;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Value 4 highlights index 3, btn4; all others get the unselected colour.
            for (int i = 0; i < _buttons.Length; i++)
                _buttons[i].BackgroundColor = Value == i + 1 ? _enabledColor : _disabledColor;
        }
    }
}
