/*
 * A WPF multi-binding converter that produces true when the first bound value is a PartOffer found
 * as a key in the second bound value, a dictionary of price recommendations, and false otherwise.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace TedarikciPlus
{
    public sealed class LowestPriceConverter : IMultiValueConverter
    {
        /// <summary>
        /// Any value of another type, such as an unset binding value, gives false instead of an
        /// error. The lookup relies on PartOffer's own equality and hash code.
        /// </summary>
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) => values[0] is PartOffer offer && values[1] is IReadOnlyDictionary<PartOffer, PriceRecommendation> snapshot && snapshot.ContainsKey(offer);
        /// <summary>
        /// Only one-way use works, since a binding that writes back would get
        /// NotSupportedException.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
