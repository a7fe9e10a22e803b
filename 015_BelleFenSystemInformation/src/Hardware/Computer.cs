#region File Description
//=============================================================================
// System      : BelleFen.SystemInformation
// File        : Hardware/Computer.cs
// Language    : C#
//-----------------------------------------------------------------------------
// This static class provides methods and properties for working with standard
// windows hardware information.
//=============================================================================
#endregion

#region Useful Refererces
//-----------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Security.Cryptography;
//-----------------------------------------------------------------------------
#endregion

namespace BelleFen.SystemInformation.Hardware {
    /// <summary>Represents information about a Computer's Hardware</summary>
    public static class Computer {
        #region Constructors
        //---------------------------------------------------------------------
        static Computer() {
            // Collects identifying strings in query order. All of them are concatenated for the
            // hash at the end, so the order of the queries and rows affects UniqueId.
            List<string> hashObjects = new List<string>();
            switch (OperatingSystem.PlatformID) {
                case PlatformID.WinNT:
                    // Initialize the management scope
                    var scope = new ManagementScope(@"\\.\root\cimv2");
                    // Caps each WMI operation at 1.5 seconds on the local root\cimv2 namespace.
                    scope.Options.Timeout = TimeSpan.FromMilliseconds(1500d);

                    /**
                    * ComputerSystem
                    */
                    var wqlComputerSystem = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                    using (var searcher = new ManagementObjectSearcher(scope, wqlComputerSystem)) {
                        using (var results = searcher.Get()) {
                            // If several rows are returned, the last one sets Manufacturer and
                            // Model.
                            foreach (ManagementObject item in results) {
                                // Get PC Manufacturer
                                Manufacturer = item["Manufacturer"].ToString();

                                // Get PC model
                                Model = item["Model"].ToString();
                            }
                        }
                    }

                    /**
                    * Bios Serial Number
                    */
                    var wqlBIOS = new ObjectQuery("SELECT * FROM Win32_BIOS");

                    using (var searcher = new ManagementObjectSearcher(scope, wqlBIOS)) {
                        using (var results = searcher.Get()) {
                            // Every BIOS serial is added to the hash input, and the last one
                            // becomes SerialNumber.
                            foreach (ManagementObject item in results) {
                                string serialNumber = item["SerialNumber"].ToString();
                                hashObjects.Add(serialNumber);
                                SerialNumber = serialNumber;
                            }
                        }
                    }
                    // Runs only on the WinNT path. ServiceTag stays null for other manufacturers
                    // and other platforms.
                    if (Manufacturer.Contains("Dell")) {
                        ServiceTag = SerialNumber;
                        // The tag is read as a base-36 number and then grouped in threes. For
                        // example, a decoded value of 12345678901 formats as 123-456-789-01.
                        ExpressCode = Base36Decode(ServiceTag).ToString("###-###-###-##");
                    } else {
                        ExpressCode = string.Empty;
                    }

                    /**
                    * Processor identifier
                    */
                    var wqlProcessor = new ObjectQuery("SELECT * FROM Win32_Processor");

                    using (var searcher = new ManagementObjectSearcher(scope, wqlProcessor)) {
                        using (var results = searcher.Get()) {
                            // Rows whose ProcessorID is null are skipped. Every processor with an
                            // ID adds one string.
                            foreach (ManagementObject item in results) {
                                var processorIdValue = item["ProcessorID"];
                                if (processorIdValue != null) {
                                    string processorId = processorIdValue.ToString();
                                    hashObjects.Add(processorId);
                                }
                            }
                        }
                    }

                    /**
                    * Network adapter MAC address
                    */
                    var wqlNic = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration");

                    using (var searcher = new ManagementObjectSearcher(scope, wqlNic)) {
                        using (var results = searcher.Get()) {
                            // Adapter configurations without a MAC address are skipped, so only
                            // adapters that report one take part in the hash.
                            foreach (ManagementObject item in results) {
                                var res = item["MACAddress"];
                                if (res != null) {
                                    string physAddr = item["MACAddress"].ToString();
                                    hashObjects.Add(physAddr);
                                }
                            }
                        }
                    }
                    break;
                case PlatformID.MacOSX:
                    // Runs the hardware profiler and parses its text report, which is split on the
                    // environment newline characters.
                    var hardwareReport = Utilities.GetCommandReturnValue(@"/usr/bin/system_profiler", "SPHardwareDataType");
                    var lines = hardwareReport.Split(Environment.NewLine.ToCharArray());
                    foreach (var line in lines) {
                        if (line.Contains(":")) {
                            // Splits at the first colon only, so values that contain colons stay
                            // whole.
                            var key = line.Substring(0, line.IndexOf(":")).Trim();
                            var value = line.Substring(line.IndexOf(":") + 1).Trim();
                            switch (key) {
                                // The Model Name line is stored in Manufacturer, and the Model
                                // Identifier line in Model. All three matched values also feed the
                                // hash.
                                case "Model Name":
                                    Manufacturer = value;
                                    hashObjects.Add(value);
                                    break;
                                case "Model Identifier":
                                    Model = value;
                                    hashObjects.Add(value);
                                    break;
                                case "Serial Number (system)":
                                    SerialNumber = value;
                                    hashObjects.Add(value);
                                    break;
                            }
                        }
                    }
                    break;
            }

            // Concatenates the strings without separators. On a platform not handled above, the
            // list is empty and every such machine hashes the same empty input.
            string result = string.Empty;
            foreach (string str in hashObjects) {
                result += str;
            }

            // Encodes the text as ASCII, so any non-ASCII characters become '?' before hashing.
            var hashBytes = Encoding.ASCII.GetBytes(result);
            var hasher = new MD5CryptoServiceProvider();
            var hashedBytes = hasher.ComputeHash(hashBytes);
            // MD5 yields 16 bytes, so the result is 32 lowercase hex characters. BitConverter
            // gives a form like "0A-1B-…", and the dashes are then removed.
            UniqueId = BitConverter.ToString(hashedBytes).Replace("-", string.Empty).ToLowerInvariant();
        }
        //---------------------------------------------------------------------
        #endregion

        #region Properties
        //---------------------------------------------------------------------
        /// <summary>Gets the computer host name.</summary>
        public static string HostName {
            get {
                // This is read on each access instead of once in the constructor.
                return Environment.MachineName;
            }
        }
        /// <summary>Gets the computer hardware manufacturer.</summary>
        public static string Manufacturer {
            get;
            private set;
        }
        /// <summary>Gets the computer hardware model.</summary>
        public static string Model {
            get;
            private set;
        }
        /// <summary>Gets the computer hardware serial number.</summary>
        public static string SerialNumber {
            get;
            private set;
        }
        /// <summary>Gets the computer hardware serial number based service tag.</summary>
        public static string ServiceTag {
            get;
            private set;
        }
        /// <summary>Gets the computer hardware serial number based service tag express code.</summary>
        public static string ExpressCode {
            get;
            private set;
        }
        /// <summary>
        /// Reads the string as a base-36 number after lowercasing it, so upper- and lowercase
        /// letters give the same value.
        /// </summary>
        private static long Base36Decode(string inputString) {
            string digits = "0123456789" + "abcdefghijklmnopqrstuvwxyz";
            long result = 0;
            int position = 0;

            var reversedCharArray = inputString.ToLowerInvariant().ToCharArray();
            Array.Reverse(reversedCharArray);
            foreach (char digit in reversedCharArray) {
                // The rightmost character has weight 36^0. For example, "1z" is reversed to "z1",
                // giving 35×1 + 1×36 = 71.
                result += digits.IndexOf(digit) * (long)(Math.Pow(36, position));
                position++;
            }
            return result;
        }

        /// <summary>Gets the computer hardware unique Identifier.</summary>
        public static string UniqueId {
            get;
            private set;
        }
        //---------------------------------------------------------------------
        #endregion
    }
}
