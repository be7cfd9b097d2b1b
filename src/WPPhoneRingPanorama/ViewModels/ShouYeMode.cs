/*
 * Holds view state that is serialized through data contracts: two play-mode flags, a ring info
 * object and a button visibility. Only ringInfo raises PropertyChanged, so bindings refresh on
 * later changes to it but not on changes to the auto-properties.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;

namespace WPPhoneRingPanorama.ViewModels
{
    [DataContract]
    public class ShouYeMode : INotifyPropertyChanged
    {
        private RingInfoMode _ringInfo;
        [DataMember()]
        public bool isGuDingPlaymodeChecked { get; set; }
        [DataMember()]
        public bool isSuiJiPlaymodeChecked { get; set; }

        [DataMember()]
        public RingInfoMode ringInfo
        {
            get
            {
                return _ringInfo;
            }
            set
            {
                // Assigning the value already held raises no event.
                if (_ringInfo != value)
                {
                    _ringInfo = value;
                    OnPropertyChanged("ringInfo");
                }
            }
        }

        [DataMember()]
        public Visibility isTryListenBtnShow { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so it is checked before raising.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
