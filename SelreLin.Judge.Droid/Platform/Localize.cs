using System.Globalization;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;
using SelreLin.Judge.Droid.Platform;
using SelreLin.AppResources;

[assembly: Dependency(typeof(Localize))]
namespace SelreLin.Judge.Droid.Platform
{
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            return System.Globalization.CultureInfo.CurrentUICulture;
        }

        public string GetText(string resource)
        {
            // A null key returns an empty text without consulting resources.
            if (resource == null)
            {
                return "";
            }
            else
            {
                var ci = this.GetCurrentCultureInfo();
                var currentAssembly = typeof(Resources).GetTypeInfo().Assembly;
                // Looks up the resource set named "SelreLin.AppResources.Resources" in the
                // assembly that defines Resources, so texts come from the shared resource set
                // rather than this app's assembly.
                var rm = new ResourceManager("SelreLin.AppResources.Resources", currentAssembly);
                string t = rm.GetString(resource, ci);

                // A key missing from the resource set yields an empty text, never null.
                if (t == null)
                {
                    t = "";
                }
                return t;
            }
        }
    }
}
