using BelleFen.Util.Dynamic;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;

namespace BelleFen.Authenticator.PrinterConfigurationProviders
{
    /// <summary>
    /// Base class from which PrinterConfigurationProvider implementations extend from.
    /// </summary>
    public abstract class PrinterConfigurationProviderBase : IEnumerable<PrinterConfiguration>
    {

        #region Abstract Methods

        /// <summary>
        /// Performs asynchronous actions required to prepare the PrinterConfigurationProviderBase for use.
        /// </summary>
        protected internal abstract void Initialize();

        /// <summary>
        /// Retrieves an enumerator for iterating printer configurations.
        /// </summary>
        /// <returns>IEnumerator of type PrinterConfiguration</returns>
        public abstract IEnumerator<PrinterConfiguration> GetEnumerator();
        #endregion

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region Static Methods

        /// <summary>
        /// The list of available PrinterConfigurationProviders
        /// </summary>
        public static IEnumerable<PrinterConfigurationProviderBase> AvailableProviders
        {
            get
            {
                string dynamicPath = AppDomain.CurrentDomain.BaseDirectory;

                // Provider classes are discovered in the application base directory only.
                return CecilClassLoader.LoadDynamicClasses<PrinterConfigurationProviderBase>(dynamicPath, SearchOption.TopDirectoryOnly, true);
            }
        }

        /// <summary>
        /// Gets the current PrinterConfigurationProvider based on the platform
        /// </summary>
        public static PrinterConfigurationProviderBase Current
        {
            get
            {
                // The provider is cached after the first success. If none is available, the search
                // runs again on every access.
                if (m_current == null)
                {
                    m_current = AvailableProviders.FirstOrDefault(pcp => pcp.IsAvailable);

                    if (m_current != null) m_current.Initialize();
                }

                return m_current;
            }
        }

        private static PrinterConfigurationProviderBase m_current;

        /// <summary>
        /// Determines if the PrinterConfigurationProvider is available for use on the current platform.
        /// </summary>
        protected internal abstract bool IsAvailable { get; }
        #endregion
    }
}
