using System;
using System.Xml;
using System.Xml.Serialization;

namespace BelleFen.Util.Serialization
{
	/// <summary>
	/// XmlSerializer over readers and writers.
	/// </summary>
	public static class Xml
	{
		public static void Serialize( Type type, object value, XmlWriter writer )
		{
			new XmlSerializer( type ).Serialize( writer, value );
		}

		public static object Deserialize( Type type, XmlReader reader )
		{
			return new XmlSerializer( type ).Deserialize( reader );
		}
	}
}
