/*
 * Turns a price string in hundredths into decimal display text for bindings, e.g. "250" gives
 * "2.5".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Data;

namespace WPPhoneRingPanorama.views {
    public class CrbtPriceConverter:IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture){

            try {
               // A non-string value fails the cast and is caught like a parse error, returning the
               // fallback.
               int va= int.Parse((String)value );
                return (va / 100.0).ToString();
                
            }catch(Exception){

            }

            return "2.";
        }


        /// <summary>
        /// Binding back throws, so only one-way use works.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
