using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

/// <summary>
/// The MX query over the dnsapi interop declared in CryptoNative.cs (Windows only).
/// </summary>
internal partial class CryptoNative
{
    /// <summary>
    /// Returns the MX hosts of the domain, lowest preference first. With dnsServerIP the query
    /// goes to that server instead of the system resolver.
    /// </summary>
    internal static EASendMail.SmtpServer[] QueryMx(string domain, string dnsServerIP)
    {
        // The domain is copied to unmanaged UTF-16 memory because DnsQuery_W takes a raw pointer.
        // The finally block frees it on every path, including a failed query.
        IntPtr name = Marshal.StringToHGlobalUni(domain);
        IntPtr servers = IntPtr.Zero;
        IntPtr results = IntPtr.Zero;
        try
        {
            if (!string.IsNullOrEmpty(dnsServerIP))
            {
                // IP4_ARRAY with one address: the count, then the address in network order.
                servers = Marshal.AllocHGlobal(8);
                Marshal.WriteInt32(servers, 0, 1);
                // BitConverter.ToInt32 and WriteInt32 both use machine byte order, so the four
                // bytes land in memory in the order GetAddressBytes gives them, which is network
                // order.
                Marshal.WriteInt32(servers, 4, BitConverter.ToInt32(IPAddress.Parse(dnsServerIP).GetAddressBytes(), 0));
            }

            // Any non-zero status is thrown with its raw value, even one that DnsStatus does not
            // list.
            int status = DnsQuery(name, DnsQueryType.DNS_TYPE_MX, DnsQueryOptions.DNS_QUERY_STANDARD, servers, ref results, IntPtr.Zero);
            if (status != (int)DnsStatus.DNS_ERROR_RCODE_NO_ERROR)
                throw new System.ComponentModel.Win32Exception(status);

            List<EASendMail.SmtpServer> list = new List<EASendMail.SmtpServer>();
            for (IntPtr p = results; p != IntPtr.Zero; )
            {
                IntPtr next;
                short type;
                IntPtr exchange;
                ushort preference;
                if (IntPtr.Size == 8)
                {
                    DNS_RECORD_DATA_PRIVATE r = Marshal.PtrToStructure<DNS_RECORD_DATA_PRIVATE>(p);
                    next = r.pNext; type = r.wType; exchange = r.MX_pNameExchange; preference = r.MX_wPreference;
                }
                else
                {
                    DNS_RECORD_DATA_PRIVATE32 r = Marshal.PtrToStructure<DNS_RECORD_DATA_PRIVATE32>(p);
                    next = r.pNext; type = r.wType; exchange = r.MX_pNameExchange; preference = r.MX_wPreference;
                }

                // Records of other types, such as a CNAME, are skipped. If none is MX, the result
                // is an empty array.
                if (type == (short)DnsQueryType.DNS_TYPE_MX)
                {
                    EASendMail.SmtpServer server = new EASendMail.SmtpServer(Marshal.PtrToStringUni(exchange));
                    server.MXPreference = preference;
                    list.Add(server);
                }
                p = next;
            }

            // List.Sort is not stable, so hosts with equal preference can come back in any order.
            list.Sort(delegate (EASendMail.SmtpServer a, EASendMail.SmtpServer b) { return a.MXPreference.CompareTo(b.MXPreference); });
            return list.ToArray();
        }
        finally
        {
            if (results != IntPtr.Zero)
                DnsRecordListFree(results, 1);
            if (servers != IntPtr.Zero)
                Marshal.FreeHGlobal(servers);
            Marshal.FreeHGlobal(name);
        }
    }
}
