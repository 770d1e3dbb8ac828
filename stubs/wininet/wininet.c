/* Stand-in for Windows' wininet.dll, of which the project calls one function. Mono loads it as
   libwininet.so from beside the assemblies. */
#include <stddef.h>
#include <ifaddrs.h>
#include <net/if.h>

#define INTERNET_CONNECTION_LAN 0x02

/* True, with the LAN flag, when a network interface other than loopback is up. */
int InternetGetConnectedState(int *connectionDescription, int reservedValue)
{
    struct ifaddrs *interfaces, *item;
    int connected = 0;
    (void)reservedValue;
    *connectionDescription = 0;
    if (getifaddrs(&interfaces) != 0)
        return 0;
    for (item = interfaces; item != NULL; item = item->ifa_next)
    {
        if ((item->ifa_flags & IFF_UP) && !(item->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    }
    freeifaddrs(interfaces);
    if (connected)
        *connectionDescription = INTERNET_CONNECTION_LAN;
    return connected;
}
