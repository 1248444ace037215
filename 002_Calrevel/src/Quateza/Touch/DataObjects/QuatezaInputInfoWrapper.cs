using System;
using Fix.Jalvera.Quateza;

namespace Calrevel.Quateza.Touch.DataObjects
{
    /// <summary>
    /// One entry of the source list: the server's latest info for an input plus its preview image.
    /// Entries order by layer index, so sorting the list puts layer 1 first. A wrapper around an
    /// input with an empty ID fills an unused slot.
    /// </summary>
    public class QuatezaInputInfoWrapper : PropertyChangedBase, IComparable
    {
        private QuatezaInputInfo _inputInfo;
        private object _thumbnail;

        public QuatezaInputInfoWrapper(QuatezaInputInfo inputInfo)
        {
            _inputInfo = inputInfo;
        }

        public QuatezaInputInfo InputInfo
        {
            get { return _inputInfo; }
        }

        public bool IsEmpty
        {
            get { return _inputInfo.InputID == Guid.Empty; }
        }

        /// <summary>
        /// The input's latest preview image, for the view to show.
        /// </summary>
        public object Thumbnail
        {
            get { return _thumbnail; }
            set
            {
                _thumbnail = value;
                OnPropertyChanged("Thumbnail");
            }
        }

        /// <summary>
        /// Takes the server's newer info for the same input; the thumbnail is kept.
        /// </summary>
        public void Update(QuatezaInputInfo inputInfo)
        {
            _inputInfo = inputInfo;
            OnPropertyChanged("InputInfo");
        }

        public int CompareTo(object obj)
        {
            return _inputInfo.LayerIndex.CompareTo(((QuatezaInputInfoWrapper)obj).InputInfo.LayerIndex);
        }
    }
}
