using System.Threading.Tasks;

namespace SelreLin.Judge.ViewModel
{
    /// <summary>
    /// Shows an alert; true when the accept button is chosen. A null cancel gives one button.
    /// </summary>
    public delegate Task<bool> DisplayAlertDelegate(string title, string message, string accept, string cancel);
}
