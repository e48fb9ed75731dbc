/* Stands in for SendARP of Windows' iphlpapi.dll, which Utils.RequestMACAddress calls. Built into
   libiphlpapi.so beside the assemblies, where Mono looks for iphlpapi.dll. Resolves an IPv4
   address (network byte order) to a MAC: a local interface's own, else the one in the kernel's
   neighbour table, after a datagram to that host has made the kernel ask for it. */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define ERROR_BAD_NET_NAME 67

static int local_mac(unsigned int ip, unsigned char *mac)
{
	struct ifaddrs *list, *a;
	struct ifreq request;
	int found = 0, s;
	if (getifaddrs(&list))
		return 0;
	for (a = list; a && !found; a = a->ifa_next) {
		if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET || ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr != ip)
			continue;
		memset(&request, 0, sizeof request);
		strncpy(request.ifr_name, a->ifa_name, IFNAMSIZ - 1);
		s = socket(AF_INET, SOCK_DGRAM, 0);
		if ((found = ioctl(s, SIOCGIFHWADDR, &request) == 0))
			memcpy(mac, request.ifr_hwaddr.sa_data, 6);
		close(s);
	}
	freeifaddrs(list);
	return found;
}

static int neighbour_mac(unsigned int ip, unsigned char *mac)
{
	char line[256], address[64];
	unsigned int flags, m[6];
	int found = 0, i;
	FILE *arp = fopen("/proc/net/arp", "r");
	if (!arp)
		return 0;
	while (!found && fgets(line, sizeof line, arp)) {
		/* IP address, HW type, Flags (2: complete), HW address */
		if (sscanf(line, "%63s %*s %x %x:%x:%x:%x:%x:%x", address, &flags, &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 8
				&& (flags & 2) && inet_addr(address) == ip) {
			for (i = 0; i < 6; i++)
				mac[i] = (unsigned char)m[i];
			found = 1;
		}
	}
	fclose(arp);
	return found;
}

int SendARP(int DestIP, int SrcIP, unsigned char *pMacAddr, int *PhyAddrLen)
{
	unsigned char mac[6];
	struct sockaddr_in to;
	int found = local_mac(DestIP, mac), tries, s;
	if (!found) {
		memset(&to, 0, sizeof to);
		to.sin_family = AF_INET;
		to.sin_port = htons(9);
		to.sin_addr.s_addr = DestIP;
		s = socket(AF_INET, SOCK_DGRAM, 0);
		for (tries = 0; tries < 10 && !(found = neighbour_mac(DestIP, mac)); tries++) {
			sendto(s, "", 0, 0, (struct sockaddr *)&to, sizeof to);
			usleep(100000);
		}
		close(s);
	}
	if (!found)
		return ERROR_BAD_NET_NAME;
	memcpy(pMacAddr, mac, 6);
	*PhyAddrLen = 6;
	return 0;
}
