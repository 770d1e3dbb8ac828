/*
 * Picks a local address by resolving this machine's host name through DNS. It prefers the first
 * IPv4 entry, falls back to the first address of any family, and returns an empty string when no
 * address comes back or resolution throws.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TorleTor.Internet
{
    public class NetUtil
    {
        public static string getLocalIP()
        {
            string ip = "";
            try
            {
                //获取本机的IP列表
                IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

                if (addressList != null && addressList.Length > 0)
                {
                    //找到IPv4的地址 
                    foreach (IPAddress ipaddress in addressList)
                    {
                        if (ipaddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = ipaddress.ToString();
                            break;
                        }

                    }

                    // An empty string here means the loop found no InterNetwork address, so an
                    // IPv6 or other address is used instead.
                    if (ip.Equals(""))//没有找到IPv4的地址，则用第一个地址
                    {
                        ip = addressList[0].ToString();
                    }
                }
                else
                {
                    ip = "";
                }
            }
            catch (Exception ex)
            {
                // Every failure, including DNS errors, collapses to an empty string, so callers
                // have to treat "" as "no address".
                ip = "";
            }
            return ip;
        }
    }
}
