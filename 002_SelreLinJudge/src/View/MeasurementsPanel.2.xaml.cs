using System;
using System.Collections;
using System.Windows.Input;

using Bindable=Xamarin.Forms.BindingMode;

namespace SelreLin.Judge.View
{
    /// <seealso cref="Xamarin.Forms.ContentView" />
    public partial class MeasurementsPanel : Xamarin.Forms.ContentView
    {

        /// <summary>
        /// The clear on next property
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty ClearOnNextProperty = Xamarin.Forms.BindableProperty.Create("ClearOnNext", typeof(Boolean), typeof(DistancePanel), false, Bindable.OneWay, null);


        /// <summary>
        /// The competitor items property
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty CompetitorItemsProperty = Xamarin.Forms.BindableProperty.Create("CompetitorItems", typeof(IEnumerable), typeof(MeasurementsPanel), default(IEnumerable), Bindable.TwoWay, null);


        /// <summary>
        /// The update command property
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty UpdateCommandProperty = Xamarin.Forms.BindableProperty.Create("UpdateCommand", typeof(ICommand), typeof(MeasurementsPanel), default(ICommand), Bindable.TwoWay, null);


        /// <summary>
        /// The measurements item property
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty MeasurementsItemProperty = Xamarin.Forms.BindableProperty.Create("MeasurementsItem", typeof(Net.MeasurementsItem), typeof(MeasurementsPanel), default(Net.MeasurementsItem), Bindable.OneWay, null);

    }
}
