/*
 * Frames Zander packets as a 9-byte header, then an XML description of the packet, then a binary
 * payload, with both sections optionally GZip-compressed. EncodePacket writes the packet's
 * identifier, command, success flag and typed parameters as XML. DecodePacket reverses this from a
 * receive buffer and shifts out the bytes it used. EncodeException sends a failure as an Exception
 * element built by the recursive WriteXmlException, which DecodePacket on the receiving side turns
 * into a thrown ServerException. Value types travel as type names on the wire and are resolved
 * again with reflection when read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

using BelleFen.Util.Compression;
using BelleFen.Util.Extensions;
using XmlSerialization = BelleFen.Util.Serialization.Xml;

namespace BelleFen.Application.Zander
{
  /// <summary>
  /// Protocol handler that transfers packets as XML followed by a binary payload.
  /// </summary>
  public class ProtocolHandler5 : ProtocolHandlerBase
  {
    /// <summary>
    /// Header layout: one version byte at offset 0, then the XML length at 1 and the payload length
    /// at 5. Each length is four bytes from BitConverter in the machine's byte order.
    /// </summary>
    private const Int32 c_headerSize = 9;
    private const Int32 c_offset_ProtocolVersion = 0;
    private const Int32 c_offset_Length_Packet = 1;
    private const Int32 c_offset_Length_Payload = 5;

    public ProtocolHandler5()
    {
    }

    public override Int32 ProtocolVersion
    {
      get { return 5; }
    }

    public override Boolean IsAvailable
    {
      get
      {
        // Any platform other than Mac OS X reports the handler as unavailable.
        if (SystemInformation.OperatingSystem.PlatformID != SystemInformation.PlatformID.MacOSX)
          return false;

        return SystemInformation.Framework.Current.FrameworkID != SystemInformation.FrameworkID.Unknown && false;
      }
    }

    protected internal override Boolean IsSupported(Connection connection, SystemInformation.FrameworkID serverFrameworkID, Version serverFrameworkVersion)
    {
      // Object.Equals lets a null version compare without throwing. Only an exact match with the
      // local framework version is accepted, and serverFrameworkID is not consulted.
      if (!Object.Equals(serverFrameworkVersion, SystemInformation.Framework.Current.Version))
        return false;

      return true;
    }

    public override Byte[] EncodePacket(Socket socket, Packet packet)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Encoding = Encoding.UTF8;
        // Indentation is only turned on while a debugger is attached, so the XML on the wire stays
        // compact otherwise.
        settings.Indent = Debugger.IsAttached;
        settings.OmitXmlDeclaration = true;

        XmlWriter writer = XmlWriter.Create(stream, settings);
        writer.WriteStartElement("Packet");
        writer.WriteAttributeString("version", String.Format("{0}.0", this.ProtocolVersion));
        writer.WriteAttributeString("identifier", packet.Identifier.ToString());
        writer.WriteAttributeString("command", packet.Command);
        writer.WriteAttributeString("success", packet.Success ? Boolean.TrueString : Boolean.FalseString);

        writer.WriteStartElement("Params");
        foreach (KeyValuePair<String, Object> parameter in packet.Parameters)
        {
          writer.WriteStartElement("Param");
          writer.WriteAttributeString("name", parameter.Key);
          if (parameter.Value == null)
          {
            writer.WriteAttributeString("type", "null");
          }
          else
          {
            Type type = parameter.Value.GetType();
            // Primitives and core-library types are resolvable by FullName alone. Other types need
            // the assembly-qualified name so that Type.GetType in DecodePacket can find their
            // assembly.
            if (type.IsPrimitive || type.Assembly == typeof(Object).Assembly)
              writer.WriteAttributeString("type", type.FullName);
            else
              writer.WriteAttributeString("type", type.AssemblyQualifiedName);

            // The serialized value becomes the child content of Param, and DecodePacket reads it
            // back from that first child.
            XmlSerialization.Serialize(type, parameter.Value, writer);
          }
          writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteEndElement();
        writer.Close();

        Byte[] packetData = stream.ToArray();
        // Compress replaces packetData by ref, and the length is taken afterwards, so the header
        // records the compressed size.
        if (this.CompressionEnabled)
          GZip.Compress(packetData, 0, packetData.Length, ref packetData);
        Int32 packetLength = packetData.Length;

        // Cloning keeps the packet's own array out of the by-ref compression call.
        Byte[] payloadData = packet.Payload == null ? new Byte[0] : (Byte[])packet.Payload.Clone();
        if (this.CompressionEnabled)
          GZip.Compress(payloadData, 0, payloadData.Length, ref payloadData);
        Int32 payloadLength = payloadData.Length;

        // For example, 120 bytes of XML and a 30-byte payload give 159 bytes: the XML is at 9..128
        // and the payload at 129..158.
        Byte[] result = new Byte[c_headerSize + packetLength + payloadLength];
        result[c_offset_ProtocolVersion] = (Byte)this.ProtocolVersion;
        Array.Copy(BitConverter.GetBytes(packetLength), 0, result, c_offset_Length_Packet, 4);
        Array.Copy(BitConverter.GetBytes(payloadLength), 0, result, c_offset_Length_Payload, 4);
        Array.Copy(packetData, 0, result, c_headerSize, packetLength);
        Array.Copy(payloadData, 0, result, c_headerSize + packetLength, payloadLength);
        return result;
      }
    }

    public override Packet DecodePacket(Socket socket, ref Byte[] buffer, ref Int32 length)
    {
      // Returning null leaves buffer and length untouched, so the caller can append more received
      // bytes and call again.
      if (length < c_headerSize)
        return null;

      // This throws before the finally block below is entered, so the bytes stay in the buffer.
      if (buffer[c_offset_ProtocolVersion] != this.ProtocolVersion)
        throw new ArgumentException("Incorrect protocol version!");

      Int32 packetLength = BitConverter.ToInt32(buffer, c_offset_Length_Packet);
      Int32 payloadLength = BitConverter.ToInt32(buffer, c_offset_Length_Payload);
      // The whole frame must be buffered before decoding starts.
      if (packetLength + payloadLength > length - c_headerSize)
        return null;

      try
      {
        Byte[] packetData = new Byte[0];
        // When Decompress reports failure, the XML is taken as sent uncompressed, so the sender's
        // compression setting need not be known.
        if (!GZip.Decompress(buffer, c_headerSize, packetLength, ref packetData))
        {
          Array.Resize(ref packetData, packetLength);
          Array.Copy(buffer, c_headerSize, packetData, 0, packetLength);
        }

        using (MemoryStream stream = new MemoryStream(packetData))
        {
          XmlDocument document = new XmlDocument();
          document.XmlResolver = null;
          document.Load(stream);

          // An Exception root comes from EncodeException on the other side and is rethrown locally
          // as a ServerException.
          XmlNode root = document.SelectSingleNode("/Packet | /Exception") ?? document;
          if (root.Name == "Exception")
            throw new ServerException(new XmlNodeReader(root));

          String version = root.Attributes["version"].Value;
          Int16 identifier = Int16.Parse(root.Attributes["identifier"].Value);
          String command = root.Attributes["command"].Value;
          Boolean success = Boolean.Parse(root.Attributes["success"].Value);
          // A parameter name that appears twice makes Add throw.
          SortedList<String, Object> parameters = new SortedList<String, Object>();

          foreach (XmlNode child in root.ChildNodes)
          {
            if (child.Name != "Params")
              continue;

            foreach (XmlNode parameterNode in child.ChildNodes)
            {
              String name = parameterNode.Attributes["name"].Value;
              // EncodePacket never writes an assembly attribute. Without one, Type.GetType
              // resolves the written name; both lookups ignore case and throw on an unknown type.
              String assemblyName = parameterNode.HasAttribute("assembly") ? parameterNode.Attributes["assembly"].Value : String.Empty;
              String typeName = parameterNode.Attributes["type"].Value;
              Object value = null;
              if (typeName != "null")
              {
                Type type;
                if (!String.IsNullOrEmpty(assemblyName))
                {
                  Assembly assembly = Assembly.Load(assemblyName);
                  type = assembly.GetType(typeName, true, true);
                }
                else
                {
                  type = Type.GetType(typeName, true, true);
                }

                XmlNodeReader valueReader = new XmlNodeReader(parameterNode.FirstChild);
                value = XmlSerialization.Deserialize(type, valueReader);
              }
              parameters.Add(name, value);
            }
          }

          Byte[] payload = new Byte[payloadLength];
          Array.Copy(buffer, c_headerSize + packetLength, payload, 0, payloadLength);
          // The return value is ignored here, unlike the XML section above.
          GZip.Decompress(payload, 0, payloadLength, ref payload);

          return new Packet(identifier, success, command, parameters, payload);
        }
      }
      finally
      {
        // The finally block runs after success and after any exception inside the try, such as a
        // ServerException or a bad parameter, so a frame is always consumed once it is complete.
        // Example: length 200 and 159 consumed leaves length 41, with bytes 159..199 moved to
        // 0..40.
        Int32 consumed = c_headerSize + packetLength + payloadLength;
        length = length - consumed;
        Array.Copy(buffer, consumed, buffer, 0, length);
      }
    }

    public override Byte[] EncodeException(Socket socket, RemoteException remoteException)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Encoding = Encoding.UTF8;
        settings.Indent = Debugger.IsAttached;
        settings.OmitXmlDeclaration = true;

        XmlWriter writer = XmlWriter.Create(stream, settings);
        writer.WriteStartElement("Exception");
        writer.WriteAttributeString("version", "5.0");
        writer.WriteAttributeString("identifier", remoteException.Identifier.ToString());
        writer.WriteAttributeString("command", remoteException.Command);
        writer.WriteAttributeString("success", Boolean.FalseString);
        // Only the wrapped inner exception is described; the RemoteException itself contributes
        // just the identifier and command.
        this.WriteXmlException(writer, remoteException.InnerException);
        writer.WriteEndElement();
        writer.Close();

        Byte[] packetData = stream.ToArray();
        if (this.CompressionEnabled)
          GZip.Compress(packetData, 0, packetData.Length, ref packetData);
        Int32 packetLength = packetData.Length;

        // No payload is appended. The payload-length bytes stay zero from array creation, so the
        // decoder reads an empty payload.
        Byte[] result = new Byte[c_headerSize + packetLength];
        result[c_offset_ProtocolVersion] = 5;
        Array.Copy(BitConverter.GetBytes(packetLength), 0, result, c_offset_Length_Packet, 4);
        Array.Copy(packetData, 0, result, c_headerSize, packetLength);
        return result;
      }
    }

    /// <summary>
    /// Writes the exception's type name, its public property values, its Data entries and,
    /// recursively, its inner exception. Values that cannot be serialized fall back to their
    /// ToString text in CDATA.
    /// </summary>
    private void WriteXmlException(XmlWriter xmlWriter, Exception exception)
    {
      Type exceptionType = exception.GetType();

      xmlWriter.WriteStartElement("Type");
      xmlWriter.WriteValue(exceptionType.FullName);
      xmlWriter.WriteEndElement();

      xmlWriter.WriteStartElement("Properties");
      foreach (PropertyInfo property in exceptionType.GetProperties())
      {
        // These two are skipped because Data entries and the inner exception are written
        // separately below.
        if (property.Name == "Data" || property.Name == "InnerException")
          continue;

        xmlWriter.WriteStartElement("Property");
        xmlWriter.WriteAttributeString("name", property.Name);
        Object value = property.GetValue(exception, null);
        if (value == null)
        {
          xmlWriter.WriteAttributeString("type", "null");
        }
        else
        {
          Type propertyType = property.PropertyType;
          try
          {
            // The value is serialized into a separate buffer first because the type attribute must
            // be written before any content. A serializer failure then leaves the main writer
            // untouched, and the catch can still write the string fallback.
            StringBuilder valueBuffer = new StringBuilder();
            XmlWriterSettings valueSettings = new XmlWriterSettings();
            valueSettings.OmitXmlDeclaration = true;
            using (XmlWriter valueWriter = XmlWriter.Create(valueBuffer, valueSettings))
              XmlSerialization.Serialize(propertyType, value, valueWriter);

            if (propertyType.IsPrimitive)
              xmlWriter.WriteAttributeString("type", propertyType.FullName);
            else
              xmlWriter.WriteAttributeString("type", propertyType.AssemblyQualifiedName);

            xmlWriter.WriteRaw(valueBuffer.ToString());
          }
          catch (Exception ex) when (ex is SerializationException || ex is InvalidOperationException)
          {
            xmlWriter.WriteAttributeString("type", typeof(String).FullName);
            xmlWriter.WriteCData(value.ToString());
          }
        }
        xmlWriter.WriteEndElement();
      }
      xmlWriter.WriteEndElement();

      xmlWriter.WriteStartElement("Data");
      // Each key is cast to String, so a Data entry with a non-string key throws here.
      foreach (DictionaryEntry entry in exception.Data)
      {
        xmlWriter.WriteStartElement("Item");
        xmlWriter.WriteAttributeString("key", (String)entry.Key);
        if (entry.Value == null)
        {
          xmlWriter.WriteAttributeString("type", "null");
        }
        else
        {
          Type valueType = entry.Value.GetType();
          // Values whose type is not marked serializable are sent as their ToString text under the
          // String type.
          if (valueType.IsSerializable)
          {
            if (valueType.IsPrimitive)
              xmlWriter.WriteAttributeString("type", valueType.FullName);
            else
              xmlWriter.WriteAttributeString("type", valueType.AssemblyQualifiedName);

            XmlSerialization.Serialize(valueType, entry.Value, xmlWriter);
          }
          else
          {
            xmlWriter.WriteAttributeString("type", typeof(String).FullName);
            xmlWriter.WriteCData(entry.Value.ToString());
          }
        }
        xmlWriter.WriteEndElement();
      }

      // The recursion follows the InnerException chain, so its depth equals the chain's length.
      if (exception.InnerException != null)
      {
        xmlWriter.WriteStartElement("InnerException");
        this.WriteXmlException(xmlWriter, exception.InnerException);
        xmlWriter.WriteEndElement();
      }
      xmlWriter.WriteEndElement();
    }

    /// <summary>
    /// Exception reported by the remote side.
    /// </summary>
    public class ServerException : Exception
    {
      private readonly String m_message = "Server Exception";
      private readonly String m_source = "Server";
      private readonly String m_stackTrace = String.Empty;

      /// <summary>
      /// Scans every Property element in the subtree and keeps Message, Source and StackTrace;
      /// absent properties keep the defaults above. Property elements under nested inner exceptions
      /// are matched too, so a later match replaces an earlier one.
      /// </summary>
      internal ServerException(XmlReader xmlReader)
      {
        while (xmlReader.Read())
        {
          if (!xmlReader.IsStartElement())
            continue;

          if (xmlReader.Name != "Property")
            continue;

          String name = xmlReader.GetAttribute("name");
          // Moves the reader from the Property start tag onto its content, where the string value
          // is deserialized.
          xmlReader.Read();
          switch (name)
          {
            case "Message":
              m_message = (String)XmlSerialization.Deserialize(typeof(String), xmlReader);
              break;
            case "Source":
              m_source = (String)XmlSerialization.Deserialize(typeof(String), xmlReader);
              break;
            case "StackTrace":
              m_stackTrace = (String)XmlSerialization.Deserialize(typeof(String), xmlReader);
              break;
          }
        }
      }

      public override String Message
      {
        get { return m_message; }
      }

      public override String Source
      {
        get { return m_source; }
      }

      public override String StackTrace
      {
        get { return m_stackTrace; }
      }
    }
  }
}
