using System;

//Type of proxy being used.
public enum ProxyType : int
{
    /// <summary>
    /// None is zero and is the default value.
    /// </summary>
    None,
    SOCKS4,
    SOCKS5,
    WEB
}
