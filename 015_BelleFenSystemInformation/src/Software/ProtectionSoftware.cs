/*
 * Gathers security products reported by Windows Security Center through WMI and reduces each to a
 * vendor, name, version and status. The static Protection class builds a new collection per
 * property read, either for one product type or for all three in turn. Each query runs against
 * both the SecurityCenter and SecurityCenter2 namespaces, and each returned object becomes a
 * ProtectionSoftware whose constructor merges WMI properties, the productState number and the
 * executable's version resource. Unreachable namespaces add nothing, objects without a usable name
 * are dropped, and other failures surface as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security;
using System.Runtime.Serialization;

namespace BelleFen.SystemInformation.Software
{
  /// <summary>
  /// Every read runs fresh WMI queries, each connection attempt limited to 1.5 seconds, so nothing
  /// is cached between reads.
  /// </summary>
  public static class Protection
  {
    public static ProtectionSoftwareCollection AntiSpyware
    {
      get { return new ProtectionSoftwareCollection(ProtectionSoftwareType.AntiSpyware); }
    }

    public static ProtectionSoftwareCollection AntiVirus
    {
      get { return new ProtectionSoftwareCollection(ProtectionSoftwareType.AntiVirus); }
    }

    public static ProtectionSoftwareCollection Firewall
    {
      get { return new ProtectionSoftwareCollection(ProtectionSoftwareType.Firewall); }
    }
    
    public static ProtectionSoftwareCollection Software
    {
      get { return new ProtectionSoftwareCollection(); }
    }
  }

  public class ProtectionSoftwareCollection : IEnumerable<ProtectionSoftware>
  {
    private readonly List<ProtectionSoftware> m_software = new List<ProtectionSoftware>();

    /// <summary>
    /// Constructor
    /// </summary>
    internal ProtectionSoftwareCollection(ProtectionSoftwareType softwareType)
    {
      // Must be running Windows NT / 2K /XP / 2K3
      if (OperatingSystem.PlatformID != PlatformID.WinNT)
      {
        return;
      }
      // Both namespaces are queried for the chosen class and their results appended,
      // SecurityCenter first; a value outside the three listed types leaves the collection empty.
      switch (softwareType)
      {
          
        case ProtectionSoftwareType.AntiSpyware:
          PopulateSoftware(ProtectionSoftwareType.AntiSpyware, "\\\\.\\root\\SecurityCenter", "SELECT * FROM AntiSpywareProduct");
          PopulateSoftware(ProtectionSoftwareType.AntiSpyware, "\\\\.\\root\\SecurityCenter2", "SELECT * FROM AntiSpywareProduct");
          break;
        case ProtectionSoftwareType.AntiVirus:
          PopulateSoftware(ProtectionSoftwareType.AntiVirus, "\\\\.\\root\\SecurityCenter", "SELECT * FROM AntiVirusProduct");
          PopulateSoftware(ProtectionSoftwareType.AntiVirus, "\\\\.\\root\\SecurityCenter2", "SELECT * FROM AntiVirusProduct");
          break;
        case ProtectionSoftwareType.Firewall:
          PopulateSoftware(ProtectionSoftwareType.Firewall, "\\\\.\\root\\SecurityCenter", "SELECT * FROM FirewallProduct");
          PopulateSoftware(ProtectionSoftwareType.Firewall, "\\\\.\\root\\SecurityCenter2", "SELECT * FROM FirewallProduct");
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// It queries antispyware, then antivirus, then firewall; off Windows NT it stays empty.
    /// </summary>
    internal ProtectionSoftwareCollection()
    {
      if (OperatingSystem.PlatformID != PlatformID.WinNT)
      {
        return;
      }
      PopulateSoftware(ProtectionSoftwareType.AntiSpyware, "\\\\.\\root\\SecurityCenter", "SELECT * FROM AntiSpywareProduct");
      PopulateSoftware(ProtectionSoftwareType.AntiSpyware, "\\\\.\\root\\SecurityCenter2", "SELECT * FROM AntiSpywareProduct");
      PopulateSoftware(ProtectionSoftwareType.AntiVirus, "\\\\.\\root\\SecurityCenter", "SELECT * FROM AntiVirusProduct");
      PopulateSoftware(ProtectionSoftwareType.AntiVirus, "\\\\.\\root\\SecurityCenter2", "SELECT * FROM AntiVirusProduct");
      PopulateSoftware(ProtectionSoftwareType.Firewall, "\\\\.\\root\\SecurityCenter", "SELECT * FROM FirewallProduct");
      PopulateSoftware(ProtectionSoftwareType.Firewall, "\\\\.\\root\\SecurityCenter2", "SELECT * FROM FirewallProduct");
    }

    /// <summary>
    /// This tool will populate the collection.
    /// </summary>
    /// <param name="softwareType">What type of security software to find</param>
    /// <param name="scopeString">WMI Scope location</param>
    /// <param name="queryString">WMI query string</param>
    private void PopulateSoftware(ProtectionSoftwareType softwareType, string scopeString, string queryString)
    {
      // All work for one namespace sits inside this try, so a connection or query failure drops
      // only that namespace's results while the caller's other calls still run.
      try
      {
        ManagementScope scope = new ManagementScope(scopeString);
        scope.Options.Timeout = TimeSpan.FromMilliseconds(1500);
        scope.Connect();
        ObjectQuery objectQuery = new ObjectQuery(queryString);
        lock (m_software)
        {
          using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery))
          {
            using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject software in results)
            {
              // Each ManagementObject is disposed once its item is built; the item copies only
              // strings, flags and enums, so it keeps no reference to the object.
              using (software)
              try
              {
                // ArgumentException comes from the ProtectionSoftware constructor when no name
                // could be found, and InvalidCastException from an unexpected property type;
                // either way only this object is skipped.
                m_software.Add(new ProtectionSoftware(softwareType, software));
              }
              catch (InvalidCastException)
              {
                // Ignore if Software has problems.
              }
              catch (ArgumentException)
              {
                // Ignore if Software has problems.
              }
            }
          }
        }
      }
      catch (NotImplementedException)
      {
        // Ignore if namespace not implemented. 
      }
      catch (ManagementException)
      {
        // Ignore if namespace not found or can't connect! 
      }
      catch (System.Runtime.InteropServices.COMException)
      {
        // May not be able to determine this information.
      }
      catch (Exception ex)
      {
        // Anything other than the three exceptions above is rethrown wrapped, with the original
        // kept as inner exception, so callers see a single exception type.
        throw new OperationCanceledException("There was a problem reading this computer's Security Software Information.  This usually indicates a problem with the computer's WMI database.", ex);
      }
    }

    #region Implementation of IEnumerable

    public IEnumerator<ProtectionSoftware> GetEnumerator()
    {
      lock (m_software)
      {
        return m_software.GetEnumerator();
      }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion
  }

  /// <summary>
  /// One reported product. The constructor sets fields in a fixed order: WMI values first, then the
  /// productState number, which overrides the enabled and up-to-date flags, then the executable's
  /// version resource, which fills only fields still empty, and finally the computed status.
  /// </summary>
  [DataContract]
  public class ProtectionSoftware
  {
    [DataMember]
    private readonly ProtectionSoftwareType m_type;

    [DataMember]
    private readonly string m_company;

    [DataMember]
    private readonly string m_name;

    [DataMember]
    private readonly string m_version;

    [DataMember]
    private readonly bool m_isEnabled;

    [DataMember]
    private readonly bool m_isUpToDate;

    [DataMember]
    private readonly ProtectionSoftwareStatus m_status;
    
    /// <summary>
    /// Constructor
    /// </summary>
    internal ProtectionSoftware(ProtectionSoftwareType type, ManagementObject software)
    {
      m_type = type;

      // A property that exists with a non-string value makes the cast fail; company and version
      // then become "(unknown)", while name stays null so the executable lookup below can still
      // supply it.
      try
      {
        m_company = HasProperty(software, "companyName") ? (string)software.GetPropertyValue("companyName") : string.Empty;
      }
      catch (InvalidCastException)
      {
        m_company = "(unknown)";
      }
      try
      {
        m_name = HasProperty(software, "displayName") ? (string)software.GetPropertyValue("displayName") : string.Empty;
      }
      catch (InvalidCastException)
      {
      }
      try
      {
        m_version = HasProperty(software, "versionNumber") ? (string)software.GetPropertyValue("versionNumber") : string.Empty;
      }
      catch (InvalidCastException)
      {
        m_version = "(unknown)";
      }
      try
      {
        // A missing property counts as true and a failed cast leaves the default false; both flags
        // are replaced below when productState is present.
        m_isEnabled = HasProperty(software, "onAccessScanningEnabled") ? (bool)software.GetPropertyValue("onAccessScanningEnabled") : true;
      }
      catch (InvalidCastException)
      {
      }

      try
      {
        m_isUpToDate = HasProperty(software, "productUptoDate") ? (bool)software.GetPropertyValue("productUptoDate") : true;
      }
      catch (InvalidCastException)
      {
      }

      // State arrives as one number shown in hex. Example: 266240 is hex 41000, padded to
      // "041000"; the third and fourth digits "10" mark it enabled and the last two "00" mark it
      // up to date.
      if (HasProperty(software, "productState"))
      {
        try
        {
          string integerValue;
          // The value must arrive boxed as uint; any other type throws InvalidCastException and
          // keeps the earlier flags. Padding to six digits keeps the Substring offsets valid for
          // small values.
          integerValue = Convert.ToString((long)(uint)software.GetPropertyValue("productState"), 16);
          if (integerValue.Length < 6)
          {
            integerValue = new string('0', 6 - integerValue.Length) + integerValue;
          }
          string scanState = integerValue.Substring(integerValue.Length - 4, 2);
          m_isEnabled = scanState == "10" || scanState == "11";
          m_isUpToDate = integerValue.Substring(integerValue.Length - 2, 2) == "00";
        }
        catch (InvalidCastException)
        {
        }
      }

      // The product executable is preferred; the reporting executable is read only when the
      // product path property is missing or null. If the file does not exist nothing changes, and
      // each version-resource value goes only into a field still null or empty.
      try
      {
        if (HasProperty(software, "pathToSignedProductExe"))
        {
          string path = (string)software.GetPropertyValue("pathToSignedProductExe");
          if (File.Exists(path))
          {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);

            if (string.IsNullOrEmpty(m_company))
            {
              m_company = versionInfo.CompanyName;
            }

            if (string.IsNullOrEmpty(m_name))
            {
              m_name = versionInfo.ProductName;
            }

            if (string.IsNullOrEmpty(m_version))
            {
              m_version = versionInfo.FileVersion;
            }
          }
        }
        else if (HasProperty(software, "pathToSignedReportingExe"))
        {
          string path = (string)software.GetPropertyValue("pathToSignedReportingExe");
          if (File.Exists(path))
          {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);

            if (string.IsNullOrEmpty(m_company))
            {
              m_company = versionInfo.CompanyName;
            }

            if (string.IsNullOrEmpty(m_name))
            {
              m_name = versionInfo.ProductName;
            }

            if (string.IsNullOrEmpty(m_version))
            {
              m_version = versionInfo.FileVersion;
            }
          }
        }
      }
      catch (InvalidCastException)
      {
      }

      // Reached when neither WMI nor the executable supplied a name; PopulateSoftware catches this
      // ArgumentException and skips the object.
      if (String.IsNullOrEmpty(m_name))
      {
        throw new ArgumentException("Invalid or Unknown Protection Software Name!");
      }

      // Fill in the gaps for specific software titles.
      if (string.Equals(m_name, "Symantec Endpoint Protection", StringComparison.OrdinalIgnoreCase))
      {
        if (string.IsNullOrEmpty(m_company))
        {
          m_company = "Symantec Corporation";
        }

        // For this one product an empty version is read from its registry key; a missing key or
        // denied access leaves the version empty.
        if (string.IsNullOrEmpty(m_version))
        {
          // Obtain the version information
          try
          {
            using (Microsoft.Win32.RegistryKey keySEP = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Symantec\\Symantec Endpoint Protection\\SMC", false))
            {
              if (keySEP != null)
              {
                m_version = (string)keySEP.GetValue("ProductVersion", string.Empty);
              }
            }
          }
          catch (AccessViolationException)
          {
          }
          catch (UnauthorizedAccessException)
          {
          }
          catch (SecurityException)
          {
          }
        }
      }

      // Name matches ignore case, so any capitalisation of these two names gets the default vendor
      // when none was found.
      if (string.Equals(m_name, "Windows Defender", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(m_name, "Microsoft Security Essentials", StringComparison.OrdinalIgnoreCase))
      {
        if (string.IsNullOrEmpty(m_company))
        {
          m_company = "Microsoft Corporation";
        }
      }

      // Calculate Status
      m_status = ProtectionSoftwareStatus.Good;
      // The later assignment wins: a product both out of date and disabled ends as Disabled, and
      // one enabled but out of date as NeedsUpdate.
      if (!m_isUpToDate)
      {
        m_status = ProtectionSoftwareStatus.NeedsUpdate;
      }
      if (!m_isEnabled)
      {
        m_status = ProtectionSoftwareStatus.Disabled;
      }
    }

    public ProtectionSoftwareType Type
    {
      get { return m_type; }
    }

    public string Company
    {
      get { return m_company; }
    }

    public string Name
    {
      get { return m_name; }
    }

    public string Version
    {
      get { return m_version; }
    }

    public bool IsEnabled
    {
      get { return m_isEnabled; }
    }

    public bool IsUpToDate
    {
      get { return m_isUpToDate; }
    }

    public ProtectionSoftwareStatus Status
    {
      get { return m_status; }
    }

    /// <summary>
    /// Linear scan by exact, case-sensitive name; a property that exists but holds null counts as
    /// absent, which sends the callers to their defaults.
    /// </summary>
    private static bool HasProperty(ManagementObject obj, string propertyName)
    {
      foreach (PropertyData data in obj.Properties)
      {
        if (data.Name == propertyName)
        {
          return data.Value != null;
        }
      }
      return false;
    }
  }
}
