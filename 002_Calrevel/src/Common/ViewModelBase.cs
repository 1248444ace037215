/*
 * Base for view models: OnPropertyChanged raises PropertyChanged, and CallerMemberName fills in
 * the calling property's name when none is passed.
 */
using System.ComponentModel;

namespace Calrevel.Common
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
