using System;
using SelreLin.AppResources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelreLin.Judge.Extensions
{
    /// <summary>
    /// The translated text of a resource key: {ex:Translate Send} or {ex:Translate Text=Send}.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return DependencyService.Get<ILocalize>().GetText(Text);
        }
    }
}
