/* Stand-in for wininet.dll's InternetGetConnectedState: answers from the machine's network interfaces. */
#include <ifaddrs.h>
#include <net/if.h>

#define INTERNET_CONNECTION_LAN 0x2
#define INTERNET_CONNECTION_OFFLINE 0x20

/* Connected (LAN) when a non-loopback interface is up, otherwise not connected (offline). */
int InternetGetConnectedState(unsigned int *flags, unsigned int reserved)
{
	struct ifaddrs *list, *item;
	int up = 0;

	if (getifaddrs(&list) == 0) {
		for (item = list; item; item = item->ifa_next)
			if ((item->ifa_flags & IFF_UP) && !(item->ifa_flags & IFF_LOOPBACK))
				up = 1;
		freeifaddrs(list);
	}
	*flags = up ? INTERNET_CONNECTION_LAN : INTERNET_CONNECTION_OFFLINE;
	return up;
}
