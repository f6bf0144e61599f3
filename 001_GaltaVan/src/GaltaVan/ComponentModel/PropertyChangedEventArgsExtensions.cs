using System.ComponentModel;

namespace GaltaVan.ComponentModel
{
    public static class PropertyChangedEventArgsExtensions
    {
        /// <summary>
        /// True when the event is for this property, or for all properties (a null or empty name).
        /// </summary>
        public static bool IsPropertyChanged(this PropertyChangedEventArgs e, string propertyName)
        {
            return string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName;
        }
    }
}
