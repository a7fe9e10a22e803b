namespace BelleFen.Application.Zander
{
    using BelleFen.Logging;
    using BelleFen.Util.Compression;
    using BelleFen.Util.Extensions;
    using BelleFen.Util.Types;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Protocol Version 4 Handler.
    /// </summary>
    /// <remarks>
    /// First Packed 20 bytes:
    /// Protocol Version (1 Byte - BYTE)
    /// Identifier (2 Bytes - SHORT)
    /// Success (1 Byte - BOOL)
    /// Command Length (4 Bytes - INT32)
    /// Parameters Length (4 Bytes - INT32)
    /// Payload Length (8 Bytes - INT64)
    /// Command (UTF-8 STRING)
    /// Parameters (UTF-8 XML)
    /// Payload (BYTE[])
    /// </remarks>
    public class ProtocolHandler4 : ProtocolHandlerBase
    {
        #region Constants

        /// <summary>
        /// The size of the header.
        /// </summary>
        private const Int32 c_headerSize = 20;

        /// <summary>
        /// The offset of the protocol version.
        /// </summary>
        private const Int32 c_offset_ProtocolVersion = 0;

        /// <summary>
        /// The offset of the identifier.
        /// </summary>
        private const Int32 c_offset_Identifier = 1;

        /// <summary>
        /// The offset of the success.
        /// </summary>
        private const Int32 c_offset_Success = 3;

        /// <summary>
        /// The offset of the command length.
        /// </summary>
        private const Int32 c_offset_Length_Command = 4;

        /// <summary>
        /// The offset of the parameter length.
        /// </summary>
        private const Int32 c_offset_Length_Parameters = 8;

        /// <summary>
        /// The offset of the payload length.
        /// </summary>
        private const Int32 c_offset_Length_Payload = 12;

        /// <summary>
        /// The offset of the start of the payload.
        /// </summary>
        private const Int32 c_offset_Payload = 20;

        #endregion

        #region Properties

        /// <inheritdoc/>
        public override bool IsDefault
        {
            get
            {
                return true;
            }
        }

        /// <inheritdoc/>
        public override int ProtocolVersion
        {
            get
            {
                return 4;
            }
        }

        #endregion

        #region Encode/Decode

        /// <inheritdoc/>
        public override Byte[] EncodePacket(Socket socket, Packet packet)
        {
            // Create buffer.
            Byte[] buffer = new Byte[c_headerSize];
            buffer[c_offset_ProtocolVersion] = (Byte)ProtocolVersion;

            // Convert the identifier to a byte array.
            Array.Copy(BitConverter.GetBytes(packet.Identifier), 0, buffer, c_offset_Identifier, 2);

            // Convert success to a byte.
            Array.Copy(BitConverter.GetBytes(packet.Success), 0, buffer, c_offset_Success, 1);

            // Convert the command to a byte array.
            Byte[] command = Encoding.ASCII.GetBytes(packet.Command);

            // Check for compression.
            if (CompressionEnabled)
                GZip.Compress(command, 0, command.Length, ref command);

            // Get the length.
            Int32 commandLength = command.Length;

            // Save the length.
            Array.Copy(BitConverter.GetBytes(commandLength), 0, buffer, c_offset_Length_Command, 4);

            // Resize the buffer.
            Array.Resize(ref buffer, c_offset_Payload + commandLength);

            // Add the bytes to the buffer.
            Array.Copy(command, 0, buffer, c_offset_Payload, commandLength);


            // Create a string writer for the xml data we are going to generate.
            using StringWriter stringWriter = new();

            // Setup our xml settings.
            XmlWriterSettings xmlSettings = new()
            {
                Encoding = Encoding.ASCII,

                // Check if we are debugging. If we are, turn on indentation and line breaks.
                Indent = Debugger.IsAttached,
                OmitXmlDeclaration = true,
            };

            // Create a new XML writer for generating our parameter xml.
            XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings);

            // Write the beginning element of the xml.
            xmlWriter.WriteStartElement("vars");

            foreach (KeyValuePair<String, Object> parameter in packet.Parameters)
            {
                // Save parameters to local variables.
                String paramName = parameter.Key;
                Object paramValue = parameter.Value;

                // Write var.
                xmlWriter.WriteStartElement("var");

                // Write the name and value to the element.
                xmlWriter.WriteAttributeString("n", paramName);

                // Check for null.
                if (paramValue == null)
                {
                    // Write null type and continue.
                    xmlWriter.WriteAttributeString("t", "null");
                }
                else
                {

                    // Check if it is a string.
                    if (paramValue is String)
                    {
                        // Write a string.
                        xmlWriter.WriteAttributeString("t", "string");
                        xmlWriter.WriteCData((String)paramValue);
                    }

                    // Check if it is a short.
                    if (paramValue is Int16)
                    {
                        // Write a 16-bit integer.
                        xmlWriter.WriteAttributeString("t", "int16");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is a ushort.
                    if (paramValue is UInt16)
                    {
                        // Write a 16-bit unsigned integer.
                        xmlWriter.WriteAttributeString("t", "uint16");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is an int.
                    if (paramValue is Int32)
                    {
                        // Write a 32-bit integer.
                        xmlWriter.WriteAttributeString("t", "int32");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is an uint.
                    if (paramValue is UInt32)
                    {
                        // Write a 32-bit unsigned integer.
                        xmlWriter.WriteAttributeString("t", "uint32");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is an long.
                    if (paramValue is Int64)
                    {
                        // Write a 64-bit integer.
                        xmlWriter.WriteAttributeString("t", "int64");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is an ulong.
                    if (paramValue is UInt64)
                    {
                        // Write a 64-bit unsigned integer.
                        xmlWriter.WriteAttributeString("t", "uint64");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is a double.
                    if (paramValue is Double)
                    {
                        // Write a double.
                        xmlWriter.WriteAttributeString("t", "double");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is a bool.
                    if (paramValue is Boolean)
                    {
                        // Write a boolean.
                        xmlWriter.WriteAttributeString("t", "bool");
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is a datetime.
                    if (paramValue is DateTime?)
                    {
                        // Write a nullable DateTime.
                        xmlWriter.WriteAttributeString("t", "datetime");

                        // Write.
                        DateTime? dateTime = (DateTime?)paramValue;
                        xmlWriter.WriteValue(dateTime.Value);
                    }
                    else if (paramValue is DateTime)
                    {
                        // Write a DateTime.
                        xmlWriter.WriteAttributeString("t", "datetime");

                        // Write.
                        xmlWriter.WriteValue(paramValue);
                    }

                    // Check if it is an ipaddress.
                    if (paramValue is IPAddress)
                    {
                        // Write an IP Address.
                        xmlWriter.WriteAttributeString("t", "ipaddress");
                        xmlWriter.WriteCData(paramValue.ToString());
                    }

                    // Check if it is an physical address.
                    if (paramValue is PhysicalAddress)
                    {
                        // Write a physical address.
                        xmlWriter.WriteAttributeString("t", "physicaladdress");
                        xmlWriter.WriteCData(paramValue.ToString());
                    }

                    // Check if it is a timespan.
                    if (paramValue is TimeSpan)
                    {
                        // Write a time span.
                        xmlWriter.WriteAttributeString("t", "timespan");
                        xmlWriter.WriteCData(paramValue.ToString());
                    }

                    // Check if it is a Version.
                    if (paramValue is Version)
                    {
                        // Write a version.
                        xmlWriter.WriteAttributeString("t", "version");
                        xmlWriter.WriteCData(paramValue.ToString());
                    }

                    // Check if it is a dynamic table.
                    if (paramValue is DynamicTable)
                    {
                        // Write dynamic table.
                        xmlWriter.WriteAttributeString("t", "table");
                        WriteDynamicTable(xmlWriter, (DynamicTable)paramValue);
                    }
                }

                // Write the end element.
                xmlWriter.WriteEndElement();
            }

            // Write end element.
            xmlWriter.WriteEndElement();

            // Close and flush.
            xmlWriter.Close();

            // Convert to byte array.
            Byte[] xmlBytes = Encoding.UTF8.GetBytes(stringWriter.ToString());

            // Check for compression.
            if (CompressionEnabled)
                GZip.Compress(xmlBytes, 0, xmlBytes.Length, ref xmlBytes);

            // Get the length.
            Int32 xmlLength = xmlBytes.Length;

            // Save the length.
            Array.Copy(BitConverter.GetBytes(xmlLength), 0, buffer, c_offset_Length_Parameters, 4);

            // Resize the buffer.
            Array.Resize(ref buffer, c_offset_Payload + commandLength + xmlLength);

            // Add the bytes to the buffer.
            Array.Copy(xmlBytes, 0, buffer, c_offset_Payload + commandLength, xmlLength);


            // Copy the payload or empty payload.
            Byte[] payload = (packet.Payload == null) ? new Byte[0] : (Byte[])packet.Payload.Clone();

            // Check for compression.
            if (CompressionEnabled)
                GZip.Compress(payload, 0, payload.Length, ref payload);

            // Get the payload length.
            Int64 payloadLength = payload.LongLength;

            // Copy the payload length to the buffer.
            Array.Copy(BitConverter.GetBytes(payloadLength), 0, buffer, c_offset_Length_Payload, 8);

            // Resize the buffer.
            Array.Resize(ref buffer, c_offset_Payload + commandLength + xmlLength + (Int32)payloadLength);

            // Add the bytes to the buffer.
            Array.Copy(payload, 0, buffer, c_offset_Payload + commandLength + xmlLength, (Int32)payloadLength);

            // Return the buffer.
            return buffer;
        }

        /// <inheritdoc/>
        public override Packet? DecodePacket(Socket socket, ref Byte[] buffer, ref Int32 length)
        {
            // Check if it fits in header size.
            if (length < c_headerSize)
                return null;

            // Check protocol.
            if (buffer[c_offset_ProtocolVersion] != ProtocolVersion)
                throw new ArgumentException("Incorrect protocol version!");

            // Read out the lengths.
            Int32 commandLength = BitConverter.ToInt32(buffer, c_offset_Length_Command);
            Int32 xmlLength = BitConverter.ToInt32(buffer, c_offset_Length_Parameters);
            Int64 payloadLength = BitConverter.ToInt64(buffer, c_offset_Length_Payload);

            // Check that the lengths are valid.
            if (commandLength < 0 || xmlLength < 0 || payloadLength < 0)
                throw new ArgumentException("Invalid packet lengths!");

            // Check if the payload can fit in the received bytes.
            if (payloadLength > length)
                return null;

            // Calculate the total packet length.
            Int64 packetLength = (Int64)c_headerSize + commandLength + xmlLength + payloadLength;

            // Check if there are enough bytes to package these lengths.
            if (packetLength > length)
                return null;

            try
            {
                // Set up temporary vars for reading.
                Int16 identifier = BitConverter.ToInt16(buffer, c_offset_Identifier);
                Boolean success = BitConverter.ToBoolean(buffer, c_offset_Success);

                // Read the command.
                Byte[] commandBuffer = new Byte[0];
                Array.Resize(ref commandBuffer, commandLength);
                Array.Copy(buffer, c_offset_Payload, commandBuffer, 0, commandLength);
                Boolean compressed = GZip.Decompress(commandBuffer, 0, commandLength, ref commandBuffer);
                String command = Encoding.ASCII.GetString(commandBuffer);

                // Read the XML.
                Byte[] xmlBuffer = new Byte[0];
                Array.Resize(ref xmlBuffer, xmlLength);
                Array.Copy(buffer, c_offset_Payload + commandLength, xmlBuffer, 0, xmlLength);
                if (compressed)
                    GZip.Decompress(xmlBuffer, 0, xmlLength, ref xmlBuffer);
                String xml = Encoding.UTF8.GetString(xmlBuffer);

                // Create our sorted list.
                SortedList<String, Object> parameters = new();

                // Open for reading.
                using (StringReader stringReader = new(xml))
                {
                    // Create the XML reader.
                    XmlReader xmlReader = XmlReader.Create(stringReader);

                    // Move to the first var.
                    _ = xmlReader.ReadToFollowing("var");

                    while (!xmlReader.EOF)
                    {
                        // If its an element and named var
                        if (xmlReader.IsStartElement() && String.Equals(xmlReader.Name, "var"))
                        {
                            String paramName = xmlReader.GetAttribute("n")!;
                            String paramType = xmlReader.GetAttribute("t")!;

                            Object? value = null;

                            // Convert it to the specific type.
                            switch (paramType)
                            {
                                // Null
                                case "null":
                                    xmlReader.ReadToNextSibling("var");
                                    break;

                                // String
                                case "string":
                                    value = xmlReader.ReadElementContentAsString();
                                    break;

                                // Int16
                                case "int16":
                                    value = Int16.Parse(xmlReader.ReadElementContentAsString());
                                    break;

                                // UInt16
                                case "uint16":
                                    value = UInt16.Parse(xmlReader.ReadElementContentAsString());
                                    break;

                                // Int32
                                case "int32":
                                    value = xmlReader.ReadElementContentAsInt();
                                    break;

                                // UInt32
                                case "uint32":
                                    value = UInt32.Parse(xmlReader.ReadElementContentAsString());
                                    break;

                                // Int64
                                case "int64":
                                    value = xmlReader.ReadElementContentAsLong();
                                    break;

                                // UInt64
                                case "uint64":
                                    value = UInt64.Parse(xmlReader.ReadElementContentAsString());
                                    break;

                                // Double
                                case "double":
                                    value = xmlReader.ReadElementContentAsDouble();
                                    break;

                                // Boolean
                                case "bool":
                                    value = xmlReader.ReadElementContentAsBoolean();
                                    break;

                                // DateTime
                                case "datetime":
                                    value = xmlReader.ReadElementContentAsDateTime();
                                    break;

                                // IPAddress
                                case "ipaddress":
                                    value = IPAddress.Parse(xmlReader.ReadElementContentAsString());
                                    break;

                                // PhysicalAddress
                                case "physicaladdress":
                                    value = PhysicalAddress.Parse(xmlReader.ReadElementContentAsString());
                                    break;

                                // TimeSpan
                                case "timespan":
                                    value = TimeSpan.Parse(xmlReader.ReadElementContentAsString());
                                    break;

                                // Version
                                case "version":
                                    value = new Version(xmlReader.ReadElementContentAsString());
                                    break;

                                // Table
                                case "table":
                                    xmlReader.ReadToDescendant("table");
                                    XmlReader tableReader = xmlReader.ReadSubtree();
                                    try
                                    {
                                        value = ReadDynamicTable(tableReader);
                                    }
                                    finally
                                    {
                                        tableReader.Close();
                                    }
                                    break;

                                // Unknown and others.
                                default:
                                    value = xmlReader.ReadElementContentAsString();
                                    break;
                            }

                            // Check if we have this one already.
                            if (parameters.ContainsKey(paramName))
                                throw new ArgumentException($"Duplicate Variable: {paramName}");

                            // Add it.
                            parameters.Add(paramName, value);
                        }
                        else
                        {
                            // Try to find the next element.
                            if (!xmlReader.ReadToFollowing("var"))
                                break;
                        }
                    }
                }

                // Load the payload.
                Byte[] payload = new Byte[payloadLength];
                Array.Copy(buffer, c_offset_Payload + commandLength + xmlLength, payload, 0, (Int32)payloadLength);
                if (compressed)
                    GZip.Decompress(payload, 0, (Int32)payloadLength, ref payload);

                // Create our packet.
                return new Packet(identifier, success, command, parameters, payload);
            }
            finally
            {
                // Move the buffer to the end.
                length -= (Int32)packetLength;
                Array.Copy(buffer, packetLength, buffer, 0, length);
            }
        }

        /// <inheritdoc/>
        public override Byte[] EncodeException(Socket socket, RemoteException remoteException)
        {
            // Create the packet.
            Packet packet = new(remoteException.Identifier, remoteException.Command);

            // Store the information in the parameter list.
            packet.Parameters["message"] = remoteException.InnerException.Message;
            packet.Parameters["stacktrace"] = remoteException.InnerException.StackTrace;

            // Encode the packet.
            return EncodePacket(socket, packet);
        }

        #endregion

        #region Methods

        private static void WriteDynamicTable(XmlWriter xmlWriter, DynamicTable table)
        {
            // Write out opening table tag.
            xmlWriter.WriteStartElement("table", String.Empty);

            // Write out the columns.
            xmlWriter.WriteStartElement("columns");
            foreach (DynamicTableColumn column in table.Columns)
            {
                xmlWriter.WriteStartElement("column");
                xmlWriter.WriteAttributeString("name", column.Name);

                // Write the value.
                WriteDynamicTableValue(xmlWriter, column.DefaultValue);

                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();

            // Write the rows.
            xmlWriter.WriteStartElement("rows");
            foreach (DynamicTableRow row in table.Rows)
            {
                xmlWriter.WriteStartElement("row");
                foreach (DynamicTableCell cell in row.Cells)
                {
                    if (cell.HasValues)
                    {
                        xmlWriter.WriteStartElement("cell");
                        xmlWriter.WriteAttributeString("name", cell.ColumnName);
                        foreach (Object? value in cell)
                        {
                            xmlWriter.WriteStartElement("value");
                            WriteDynamicTableValue(xmlWriter, value);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();

            // Write out closing table tag.
            xmlWriter.WriteEndElement();
        }

        private static void WriteDynamicTableValue(XmlWriter xmlWriter, Object? value)
        {
            // Find the value type.
            if (value is String)
            {
                xmlWriter.WriteAttributeString("t", "string");
                xmlWriter.WriteCData((String)value);
                return;
            }

            if (value is Int32)
            {
                xmlWriter.WriteAttributeString("t", "int32");
                xmlWriter.WriteValue(value);
                return;
            }

            if (value is Int64)
            {
                xmlWriter.WriteAttributeString("t", "int64");
                xmlWriter.WriteValue(value);
                return;
            }

            if (value is Double)
            {
                xmlWriter.WriteAttributeString("t", "double");
                xmlWriter.WriteValue(value);
                return;
            }

            if (value is Boolean)
            {
                xmlWriter.WriteAttributeString("t", "bool");
                xmlWriter.WriteValue(value);
                return;
            }

            if (value is DateTime)
            {
                xmlWriter.WriteAttributeString("t", "datetime");
                xmlWriter.WriteValue(value);
                return;
            }

            if (value is IPAddress)
            {
                xmlWriter.WriteAttributeString("t", "ipaddress");
                xmlWriter.WriteCData(value.ToString());
                return;
            }

            if (value is PhysicalAddress)
            {
                xmlWriter.WriteAttributeString("t", "physicaladdress");
                xmlWriter.WriteCData(value.ToString());
                return;
            }

            if (value is TimeSpan)
            {
                xmlWriter.WriteAttributeString("t", "timespan");
                xmlWriter.WriteCData(value.ToString());
                return;
            }

            if (value == null)
            {
                xmlWriter.WriteAttributeString("t", "none");
                return;
            }

            // Write unknown.
            xmlWriter.WriteAttributeString("t", "unknown");
            xmlWriter.WriteCData(value.ToString());
        }

        private static DynamicTable ReadDynamicTable(XmlReader xmlReader)
        {
            // Create the new table with no columns.
            DynamicTable table = new(new String[0]);

            // Load the XML.
            XmlDocument xmlDoc = new();
            xmlDoc.Load(xmlReader);

            // Get the rows.
            XmlNode documentNode = xmlDoc.SelectSingleNode("/table") ?? xmlDoc;

            // Read the columns.
            foreach (XmlNode node in documentNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "columns":
                        foreach (XmlNode xmlColumn in node.ChildNodes)
                        {
                            // Read out the name.
                            String name = xmlColumn.Attributes!["name"].Value!;

                            // Read the value.
                            Object? value = ReadDynamicTableValue(xmlColumn);

                            // Add it.
                            table.AddColumn(name, value);
                        }
                        break;
                    case "rows":
                        foreach (XmlNode xmlRow in node.ChildNodes)
                        {
                            // Create our new row.
                            DynamicTableRow tableRow = table.NewRow();

                            foreach (XmlNode xmlCell in xmlRow)
                            {
                                // Get the column name.
                                String columnName = xmlCell.Attributes!["name"].Value!;

                                // Get the column cell.
                                DynamicTableCell tableCell = tableRow[columnName];

                                foreach (XmlNode xmlValue in xmlCell)
                                {
                                    tableCell.Add(ReadDynamicTableValue(xmlValue));
                                }
                            }
                        }
                        break;
                }
            }

            return table;
        }

        private static Object? ReadDynamicTableValue(XmlNode xmlValue)
        {
            // Get the types value.
            String typeValue = xmlValue.Attributes!["t"].Value!;

            // Convert to a value.
            switch (typeValue)
            {
                case "none":
                case "null":
                    return null;
                case "int32":
                    return Int32.Parse(xmlValue.InnerText);
                case "long":
                case "int64":
                    return Int64.Parse(xmlValue.InnerText);
                case "double":
                    return XmlConvert.ToDouble(xmlValue.InnerText);
                case "bool":
                    return Boolean.Parse(xmlValue.InnerText);
                case "datetime":
                    return DateTime.Parse(xmlValue.InnerText);
                case "ipaddress":
                    return IPAddress.Parse(xmlValue.InnerText);
                case "physicaladdress":
                    return PhysicalAddress.Parse(xmlValue.InnerText);
                case "timespan":
                    return TimeSpan.Parse(xmlValue.InnerText);
                default:
                    return xmlValue.InnerText;
            }
        }

        #endregion
    }
}
