using Microsoft.Phone.Controls;

namespace WPPhoneRingPanorama.views
{
    public partial class Help : PhoneApplicationPage
    {
        public Help()
        {
            // Elements named in Help.xaml stay null until this runs.
            InitializeComponent();
        }
    }
}
