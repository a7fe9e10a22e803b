using System;
using System.Globalization;
using System.Xml;

namespace BelleFen.Util.Extensions
{
	/// <summary>
	/// XML helpers.
	/// </summary>
	public static class XmlExtensions
	{
		public static bool HasAttribute( this XmlNode node, string name )
		{
			return node.Attributes != null && node.Attributes[name] != null;
		}

		/// <summary>
		/// Writes an attribute from any value, in invariant culture; null writes nothing.
		/// </summary>
		public static void WriteAttributeValue( this XmlWriter writer, string name, object value )
		{
			if ( value == null ) {
				return;
			}
			string text;
			if ( value is DateTime ) {
				text = XmlConvert.ToString( (DateTime)value, XmlDateTimeSerializationMode.RoundtripKind );
			} else if ( value is bool ) {
				text = XmlConvert.ToString( (bool)value );
			} else {
				text = Convert.ToString( value, CultureInfo.InvariantCulture );
			}
			writer.WriteAttributeString( name, text );
		}
	}
}
