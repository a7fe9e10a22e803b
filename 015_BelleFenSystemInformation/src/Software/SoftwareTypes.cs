using System.Collections;
using System.Collections.Generic;

namespace BelleFen.SystemInformation.Software
{
  public enum ProtectionSoftwareType
  {
    AntiSpyware,
    AntiVirus,
    Firewall
  }

  public enum ProtectionSoftwareStatus
  {
    Good,
    NeedsUpdate,
    Disabled
  }

  /// <summary>
  /// Product licence keys found on the machine; no source of them is read, so it is empty.
  /// </summary>
  public class LicenseKeyCollection : IEnumerable<string>
  {
    private readonly List<string> m_keys = new List<string>();

    public IEnumerator<string> GetEnumerator()
    {
      return m_keys.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
