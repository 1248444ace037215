/*
 * Base class for view-models that raises PropertyChanged, filling in the calling member's name
 * when no name is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calrevel
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Called with no argument from inside a property setter, CallerMemberName passes that
        /// property's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
