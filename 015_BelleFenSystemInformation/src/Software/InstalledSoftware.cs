/*
 * Builds read-only snapshots of installed programs from the local machine registry. The static
 * Installed class hands out a new collection object on each property read. The collections shown
 * here walk registry keys under HKEY_LOCAL_MACHINE once, in their constructors, opening and
 * disposing each subkey as they go. Each qualifying key is wrapped in an item object that copies
 * its values into readonly fields, so items keep no key handle and stay usable after the keys
 * close. Items can be serialized through their DataMember fields, and enumeration runs over the
 * list filled at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.Serialization;

namespace BelleFen.SystemInformation.Software
{
  /// <summary>
  /// Every getter constructs a fresh collection, so two reads of the same property scan again and
  /// return separate objects that may differ if the registry changed in between.
  /// </summary>
  public static class Installed
  {
    public static InstalledSoftwareCollection Software
    {
      get { return new InstalledSoftwareCollection(); }
    }

    public static InstalledJavaCollection Java
    {
      get { return new InstalledJavaCollection(); }
    }  
    
    public static InstalledAdobeCollection Adobe
    {
      get { return new InstalledAdobeCollection(); }
    } 

    public static LicenseKeyCollection LicenseKeys
    {
      get { return new LicenseKeyCollection(); }
    }
  }

  public class InstalledSoftwareCollection : IEnumerable<InstalledSoftware>
  {
    private readonly List<InstalledSoftware> m_software = new List<InstalledSoftware>();
    /// <summary>
    /// The Wow6432Node path holds the 32-bit program entries on 64-bit Windows; the constructor
    /// reads both paths, this one first, and appends the results in that order.
    /// </summary>
    private const string c_registryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
    private const string c_registryKey32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    internal InstalledSoftwareCollection()
    {
      Populate(c_registryKey);
      Populate(c_registryKey32);
    }

    /// <summary>
    /// Silently skips a missing root key, such as the Wow6432Node path on 32-bit Windows, and adds
    /// an item for each subkey whose DisplayName value is present and non-empty; other subkeys are
    /// left out.
    /// </summary>
    private void Populate(string registryKey)
    {
      // Open Key.
      using (RegistryKey keyInstalled = Registry.LocalMachine.OpenSubKey(registryKey))
      {
        if (keyInstalled != null)
        {
          // sub keys.
          foreach (string subKey in keyInstalled.GetSubKeyNames())
          {
            using (RegistryKey keyInstalledSoftware = keyInstalled.OpenSubKey(subKey))
            {
              // The empty-string default turns a missing DisplayName into "", so missing and empty
              // both fail this test; the InstalledSoftware constructor relies on this check and
              // reads DisplayName without a default.
              if (!String.IsNullOrEmpty((string)keyInstalledSoftware.GetValue("DisplayName", string.Empty)))
              {
                m_software.Add(new InstalledSoftware(keyInstalledSoftware));
              }
            }
          }
        }
      }
    }

    #region Implementation of IEnumerable

    /// <summary>
    /// The list is filled only in the constructor, so every enumeration walks the same fixed set of
    /// entries.
    /// </summary>
    public IEnumerator<InstalledSoftware> GetEnumerator()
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
  /// One uninstall registry entry, copied into fields at construction; the two uninstall command
  /// strings lack DataMember and are not serialized, while the flags derived from them are.
  /// </summary>
  [DataContract]
  public class InstalledSoftware
  {
    [DataMember]
    private readonly string m_displayName;

    [DataMember]
    private readonly string m_displayVersion;

    [DataMember]
    private readonly string m_comments;

    [DataMember]
    private readonly string m_publisher;

    [DataMember]
    private readonly Version m_version;

    [DataMember]
    private readonly DateTime? m_installDate;

    [DataMember]
    private readonly bool m_isWindowsInstaller;

    [DataMember]
    private readonly bool m_canUninstall;

    [DataMember]
    private readonly bool m_canUninstallSilently;

    private readonly string m_uninstallString;

    private readonly string m_uninstallSilentString;

    internal InstalledSoftware(RegistryKey keyInstalledSoftware)
    {
      m_displayName = (string)keyInstalledSoftware.GetValue("DisplayName");
      m_displayVersion = (string)keyInstalledSoftware.GetValue("DisplayVersion", string.Empty);
      m_publisher = (string)keyInstalledSoftware.GetValue("Publisher", string.Empty);
      m_comments = (string)keyInstalledSoftware.GetValue("Comments", string.Empty);
      // Missing numeric values default to 0, so an entry with neither value gets Version 0.0; with
      // VersionMajor 5 and VersionMinor 2 it gets 5.2.
      int versionMajor = Convert.ToInt32(keyInstalledSoftware.GetValue("VersionMajor", 0));
      int versionMinor = Convert.ToInt32(keyInstalledSoftware.GetValue("VersionMinor", 0));
      m_version = new Version(versionMajor, versionMinor);
      string installDate = (string)keyInstalledSoftware.GetValue("InstallDate", string.Empty);
      if (!string.IsNullOrEmpty(installDate))
      {
        DateTime dt = DateTime.Now;
        // Only an exact eight-digit yyyyMMdd text parses, read as local time; any other text or a
        // missing value leaves InstallDate null, and the initial DateTime.Now is never stored.
        if (DateTime.TryParseExact(installDate, "yyyyMMdd", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeLocal, out dt))
        {
          m_installDate = dt;
        }
      }

      // Only a stored value of 1 marks a Windows Installer package; 0, a missing value or any
      // other number gives false.
      m_isWindowsInstaller = Convert.ToInt32(keyInstalledSoftware.GetValue("WindowsInstaller", 0)) == 1 ? true : false;
      
      m_uninstallString = (string)keyInstalledSoftware.GetValue("UninstallString", string.Empty);
      m_uninstallSilentString = (string)keyInstalledSoftware.GetValue("QuietUninstallString", string.Empty);
      // If this is a Windows Installer package and no quiet uninstall string is given,
      // create our own quiet uninstall string.
      if (!string.IsNullOrEmpty(m_uninstallString) &&
        string.IsNullOrEmpty(m_uninstallSilentString) && IsWindowsInstaller)
      {
        // This must follow the WindowsInstaller read, because IsWindowsInstaller returns that
        // field. A silent string is built only when UninstallString is set and
        // QuietUninstallString is not; for example, "X" becomes "X /qn".
        m_uninstallSilentString = string.Format("{0} /qn", m_uninstallString);
      }

      // Both flags just record whether a non-empty command string exists, whether read from the
      // key or built above.
      m_canUninstall = !string.IsNullOrEmpty(m_uninstallString);
      m_canUninstallSilently = !string.IsNullOrEmpty(m_uninstallSilentString);
    }

    #region Public Properties

    public string DisplayName
    {
      get { return m_displayName; }
    }

    public string DisplayVersion
    {
      get { return m_displayVersion; }
    }

    public string Comments
    {
      get { return m_comments; }
    }

    public string Publisher
    {
      get { return m_publisher; }
    }

    public Version Version
    {
      get { return m_version; }
    }

    public DateTime? InstallDate
    {
      get { return m_installDate; }
    }

    public bool IsWindowsInstaller
    {
      get { return m_isWindowsInstaller; }
    }

    public bool CanUninstall
    {
      get { return m_canUninstall; }
    }

    public bool CanUninstallSilently
    {
      get { return m_canUninstallSilently; }
    }
    #endregion
  }

  /// <summary>
  /// Holds the runtime entries under one registry key: the two version values on the root key plus
  /// one item per subkey. If the key is missing, the list stays empty and both version properties
  /// are null rather than "(unknown)".
  /// </summary>
  public class InstalledJavaCollection : IEnumerable<InstalledJava>
  {
    private readonly string m_currentVersion;
    private readonly string m_browserJavaVersion;
    private readonly List<InstalledJava> m_java = new List<InstalledJava>();
    private const string c_registryKey = @"SOFTWARE\JavaSoft\Java Runtime Environment";

    internal InstalledJavaCollection()
    {
      // Open Key.
      using (RegistryKey keyJava = Registry.LocalMachine.OpenSubKey(c_registryKey))
      {
        if (keyJava != null)
        {
          // "(unknown)" appears only when the key exists but the value is absent.
          m_currentVersion = (string)keyJava.GetValue("CurrentVersion", "(unknown)");
          m_browserJavaVersion = (string)keyJava.GetValue("BrowserJavaVersion", "(unknown)");

          // sub keys.
          foreach (string subKey in keyJava.GetSubKeyNames())
          {
            using (RegistryKey keyInstalledJava = keyJava.OpenSubKey(subKey))
            {
              // Every subkey becomes an item with no filtering, unlike
              // InstalledSoftwareCollection, which requires a DisplayName.
              m_java.Add(new InstalledJava(keyInstalledJava));
            }
          }
        }
      }
    }

    #region Implementation of IEnumerable

    public string CurrentVersion
    {
      get { return m_currentVersion; }
    }

    public string BrowserJavaVersion
    {
      get { return m_browserJavaVersion; }
    }

    public IEnumerator<InstalledJava> GetEnumerator()
    {
      lock (m_java)
      {
        return m_java.GetEnumerator();
      }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion
  }


  /// <summary>
  /// Runtime entry whose version text is the name of its own subkey.
  /// </summary>
  [DataContract]
  public class InstalledJava
  {
    [DataMember]
    private readonly string m_versionString;

    [DataMember]
    private readonly string m_javaHome;

    internal InstalledJava(RegistryKey keyInstalledJava)
    {
      // Name is the full key path, so the text after the last backslash is the subkey name; a path
      // ending in "\Java Runtime Environment\1.8" gives "1.8".
      m_versionString = keyInstalledJava.Name.Substring(keyInstalledJava.Name.LastIndexOf('\\') + 1);
      m_javaHome = (string)keyInstalledJava.GetValue("JavaHome", string.Empty);
    }

    #region Public Properties

    public string VersionString
    {
      get { return m_versionString; }
    }

    public string JavaHome
    {
      get { return m_javaHome; }
    }

    #endregion
  }

  /// <summary>
  /// Scans three levels below each root: a product name key, a version key under it, then an
  /// Installer subkey; an item is added only when the Installer key exists and carries an
  /// InstallDate value.
  /// </summary>
  public class InstalledAdobeCollection : IEnumerable<InstalledAdobe>
  {
    private readonly List<InstalledAdobe> m_software = new List<InstalledAdobe>();
    private const string c_registryKey = @"SOFTWARE\Adobe";
    private const string c_registryKey32 = @"SOFTWARE\Wow6432Node\Adobe";

    internal InstalledAdobeCollection()
    {
      Populate(c_registryKey);
      Populate(c_registryKey32);
    }

    private void Populate(string registryKey)
    {
      // Open Key.
      using (RegistryKey keyInstalled = Registry.LocalMachine.OpenSubKey(registryKey))
      {
        if (keyInstalled != null)
        {
          // sub keys.
          foreach (string combinedKey in keyInstalled.GetSubKeyNames())
          {
            using (RegistryKey keySettings = keyInstalled.OpenSubKey(combinedKey))
            {
              foreach (string subKey in keySettings.GetSubKeyNames())
              {
                using (RegistryKey xiKey = keySettings.OpenSubKey(subKey))
                {
                  // Contains here is the LINQ extension on the name array and compares names
                  // exactly, so a key spelled with different case would not match.
                  if (xiKey.GetSubKeyNames().Contains("Installer"))
                  {
                    using (RegistryKey keyInstaller = xiKey.OpenSubKey("Installer"))
                    {
                      if (keyInstaller.GetValueNames().Contains("InstallDate"))
                      {
                        // combinedKey is the first-level name and becomes the item's name; the
                        // version is taken from the Installer key's own path in the InstalledAdobe
                        // constructor.
                        m_software.Add(new InstalledAdobe(combinedKey, keyInstaller));
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    #region Implementation of IEnumerable

    public IEnumerator<InstalledAdobe> GetEnumerator()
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

  [DataContract]
  public class InstalledAdobe
  {
    [DataMember]
    private readonly string m_name;

    [DataMember]
    private readonly Version m_version;

    [DataMember]
    private readonly DateTime? m_installDate;

    internal InstalledAdobe(string name, RegistryKey keyInstalledAdobe)
    {
      m_name = name;
      // The installer key sits below the key named after the version.
      string versionKeyName = keyInstalledAdobe.Name.Substring(0, keyInstalledAdobe.Name.LastIndexOf('\\'));
      // For an Installer key at "...\X\10.0\Installer", the first Substring drops "\Installer" and
      // this one takes "10.0", giving Version 10.0; that segment must parse as a Version with two
      // to four numeric parts, or the constructor throws.
      m_version = new Version(versionKeyName.Substring(versionKeyName.LastIndexOf('\\') + 1));
      string installDate = (string)keyInstalledAdobe.GetValue("InstallDate", string.Empty);
      if (!string.IsNullOrEmpty(installDate))
      {
        DateTime dt = DateTime.Now;
        // Same yyyyMMdd rule as InstalledSoftware; the caller already required the value to exist,
        // but unparseable text still leaves InstallDate null.
        if (DateTime.TryParseExact(installDate, "yyyyMMdd", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeLocal, out dt))
        {
          m_installDate = dt;
        }
      }
    }

    #region Public Properties

    public string Name
    {
      get { return m_name; }
    }

    public Version Version
    {
      get { return m_version; }
    }

    public DateTime? InstallDate
    {
      get { return m_installDate; }
    }

    #endregion
  }
}
