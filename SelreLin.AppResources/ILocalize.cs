using System.Globalization;
namespace SelreLin.AppResources
{
    /// <summary>
    /// Localize.
    /// </summary>
    public interface ILocalize
    {
        /// <summary>
        /// Gets the current culture info.
        /// </summary>
        /// <returns>The current culture info.</returns>
        CultureInfo GetCurrentCultureInfo();

        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <returns>The text.</returns>
        /// <param name="resource">Resource.</param>
        string GetText(string resource);
    }
}
