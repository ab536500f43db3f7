/*
 * Resolves host entries for the calling service client, taken from the remote endpoint of the
 * current operation, or for the local machine, and decides whether an address lies in one of the
 * local IPv4 subnets. Entries are cached in a shared sorted list keyed by remote address or host
 * name and expire after two hours. The local entry and the subnet list are built once and kept in
 * static fields. HostEntry adds a creation timestamp, an IPv4-preferring address string and an
 * intranet check that delegates to the manager.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

using System.Collections.Generic;

namespace Zalvalin.Frame
{
public class HostEntryManager
{
  private static HostEntry _myHostName = null;
  private static List<MaskEntry> _maskList = null;
  private static SortedList<string, HostEntry> HostList = new SortedList<string, HostEntry>();

  // Client-IP-Adresse
  public static HostEntry GetHostName(bool myHost = false)
  {
    // Inside a service call, unless myHost is set, the client address is looked up in the cache,
    // else resolved through DNS and cached. Otherwise the local host name is used. Any exception
    // is swallowed, so a failed remote lookup returns null and a failed local one returns an entry
    // with a name but no addresses.
    HostEntry ret = null;
    try
    {
      if (!myHost && OperationContext.Current != null)
      {
        RemoteEndpointMessageProperty ep = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
        ret = GetEntry(ep.Address);
        if (ret != null) return ret;
        ret = new HostEntry(System.Net.Dns.GetHostEntry(ep.Address));
        lock (HostList) HostList.Add(ep.Address, ret);
      }
      else
      {
        ret = new HostEntry();
        ret.HostName = Dns.GetHostName();
        HostEntry entry = GetEntry(ret.HostName);
        if (entry != null) return entry;
        ret.AddressList = System.Net.Dns.GetHostAddresses(ret.HostName);
        lock (HostList) HostList.Add(ret.HostName, ret);
      }
    }
    catch { } // Für Localhost nicht definiert
    return ret;
  }

  internal static bool IsIntranet(System.Net.IPAddress ip)
  {
    foreach (MaskEntry mask in GetSubnetMaskList())
    {
      foreach (System.Net.IPAddress addr in GetMyHostName().AddressList)
      {
        if (mask.Address.AddressFamily == AddressFamily.InterNetwork && addr.AddressFamily == AddressFamily.InterNetwork && ip.AddressFamily == AddressFamily.InterNetwork && addr.Equals(mask.Address))
        {
          if ((ip.Address & mask.Mask.Address) == (addr.Address & mask.Mask.Address))
          {
            return true;
          }
        }
      }
    }
    return false;
  }

  private static HostEntry GetMyHostName()
  {
    // Resolved on first use; a null result is retried on the next call.
    if (_myHostName == null) _myHostName = HostEntryManager.GetHostName(true);
    return _myHostName;
  }

  private static List<MaskEntry> GetSubnetMaskList()
  {
    // Built once from the IPv4 unicast addresses of all network interfaces.
    if (_maskList == null)
    {
      List<MaskEntry> masks = new List<MaskEntry>(); // published only when complete
      foreach (NetworkInterface face in NetworkInterface.GetAllNetworkInterfaces())
      {
        foreach (UnicastIPAddressInformation info in face.GetIPProperties().UnicastAddresses)
        {
          if (info.Address.AddressFamily == AddressFamily.InterNetwork)
          {
            masks.Add(new MaskEntry() { Address = info.Address, Mask = info.IPv4Mask });
          }
        }
      }
      _maskList = masks;
    }
    return _maskList;
  }

  private static HostEntry GetEntry(string name)
  {
    lock (HostList)
    if (HostList.ContainsKey(name))
    {
      HostEntry host = HostList[name];
      // Entries older than two hours are removed and null is returned, so the caller resolves the
      // name again.
      if (host.Timestamp > DateTime.Now.AddHours(-2.0)) return host;


      HostList.Remove(name);
    }
    return null;
  }
}

internal class MaskEntry
{
  public System.Net.IPAddress Address;
  public System.Net.IPAddress Mask;
}

public class HostEntry : System.Net.IPHostEntry
{
  /// <summary>
  /// Creation time, which GetEntry uses for its two-hour expiry.
  /// </summary>
  public System.DateTime Timestamp = System.DateTime.Now;

  public HostEntry()
  {
  }

  public HostEntry(System.Net.IPHostEntry entry)
  {
    AddressList = entry.AddressList;
    Aliases = entry.Aliases;
    HostName = entry.HostName;
  }

  /// <summary>
  /// Returns the first IPv4 address if there is one, else the first address, and null when the list
  /// is empty.
  /// </summary>
  public string NetworkIP
  {
    get
    {
      if (AddressList == null || AddressList.Length == 0) return null;

      foreach (System.Net.IPAddress addr in AddressList)
      {
        if (addr.AddressFamily == AddressFamily.InterNetwork) return addr.ToString();
      }
      return AddressList[0].ToString();
    }
  }

  public bool IsIntranet
  {
    get
    {
      if (AddressList != null)
      {
        foreach (System.Net.IPAddress ip in AddressList)
          if (HostEntryManager.IsIntranet(ip)) return true;
      }
      return false;
    }
  }


  /// <summary>
  /// Multi-line dump of name and addresses; IPv6 flags are listed only for IPv6 addresses, and
  /// errors reading them are ignored.
  /// </summary>
  public override string ToString()
  {
    string ret = "";
    ret += ("Hostname: " + HostName) + "\r\n";

    if (AddressList != null)
    {
      ret += "AddressList: " + "\r\n";
      foreach (System.Net.IPAddress ip in AddressList)
      {
        ret += ("Address: " + ip.ToString()) + "\r\n";
        ret += "AddressFamily: " + ip.AddressFamily + "\r\n";
        try
        {
          if (ip.AddressFamily == AddressFamily.InterNetworkV6)
          {
            ret += "IsIPv6LinkLocal: " + ip.IsIPv6LinkLocal.ToString() + "\r\n";
            ret += "IsIPv6Multicast: " + ip.IsIPv6Multicast.ToString() + "\r\n";
            ret += "IsIPv6SiteLocal: " + ip.IsIPv6SiteLocal.ToString() + "\r\n";
            ret += "IsIPv6Teredo: " + ip.IsIPv6Teredo.ToString() + "\r\n";
          }
        }
        catch { }
        ret += "==\r\n";
      }
    }
    return ret;
  }
}
}
