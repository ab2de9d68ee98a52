namespace Belmeto.Wia
{
    /// <summary>
    /// The properties of a WIA device or item, by WIA property id.
    /// </summary>
    public class WiaPropertyCollection
    {
        private readonly WIA.Properties _properties;

        internal WiaPropertyCollection(WIA.Properties properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// A property the device does not have throws COMException, as WIA does.
        /// </summary>
        public WiaProperty this[int propertyId]
        {
            get { return new WiaProperty(_properties[propertyId]); }
        }
    }

    public class WiaProperty
    {
        private readonly WIA.Property _property;

        internal WiaProperty(WIA.Property property)
        {
            _property = property;
        }

        /// <summary>
        /// Writing a value the device does not take throws COMException.
        /// </summary>
        public object Value
        {
            get { return _property.Value; }
            set { _property.Value = value; }
        }
    }
}
