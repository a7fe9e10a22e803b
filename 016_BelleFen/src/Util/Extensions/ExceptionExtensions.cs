using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace BelleFen.Util.Extensions
{
	/// <summary>
	/// Writes exceptions out in full, inner exceptions included.
	/// </summary>
	public static class ExceptionExtensions
	{
		public static void WriteDetail( this Exception exception, TextWriter writer )
		{
			for ( var current = exception; current != null; current = current.InnerException ) {
				if ( current != exception ) {
					writer.WriteLine( "--- Inner Exception ---" );
				}
				writer.WriteLine( "{0}: {1}", current.GetType().FullName, current.Message );
				if ( current.StackTrace != null ) {
					writer.WriteLine( current.StackTrace );
				}
			}
		}

		public static void WriteDetail( this Exception exception, XmlWriter writer )
		{
			writer.WriteStartElement( "exception" );
			writer.WriteAttributeString( "type", exception.GetType().FullName );
			writer.WriteAttributeString( "source", exception.Source ?? string.Empty );
			writer.WriteElementString( "message", exception.Message );
			writer.WriteElementString( "stackTrace", exception.StackTrace ?? string.Empty );
			if ( exception.InnerException != null ) {
				exception.InnerException.WriteDetail( writer );
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// True when the exception and every inner exception are marked serializable.
		/// </summary>
		public static bool IsSerializableThorough( this Exception exception )
		{
			for ( var current = exception; current != null; current = current.InnerException ) {
				if ( !current.GetType().IsSerializable || !typeof( ISerializable ).IsAssignableFrom( current.GetType() ) ) {
					return false;
				}
			}
			return true;
		}
	}
}
