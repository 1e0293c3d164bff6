using System.ComponentModel;

namespace SelreLin.Judge.ViewModel
{
    /// <summary>
    /// Change notification for the view models and the items the views bind to.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void SetPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            SetPropertyChanged(propertyName);
        }
    }
}
