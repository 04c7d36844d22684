/*
 * Stand-in for the device's libNetInterfaceMonitor: reports the machine's real IPv4 address
 * changes, read from a netlink route socket on its own thread, through the callback given to
 * StartMonitoringIPChanges, in the layout of NativeMethods.InterfaceChangeEventData.
 */
#include <arpa/inet.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <net/if.h>
#include <poll.h>
#include <pthread.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

enum { ADD = 0, DELETE = 1 };

struct change {
    int operation;
    char interface_name[32];
    char address[32];
};

typedef void (*ip_change_callback)(struct change *change);

static ip_change_callback callback;
static int netlink = -1;
static pthread_t thread;
static volatile int stopping;

static void report(struct nlmsghdr *message)
{
    struct ifaddrmsg *address = NLMSG_DATA(message);
    int length = IFA_PAYLOAD(message);
    struct change change = { message->nlmsg_type == RTM_NEWADDR ? ADD : DELETE };
    char name[IF_NAMESIZE] = "";
    if_indextoname(address->ifa_index, name);
    strncpy(change.interface_name, name, sizeof change.interface_name - 1);
    for (struct rtattr *attribute = IFA_RTA(address); RTA_OK(attribute, length); attribute = RTA_NEXT(attribute, length))
        if (attribute->rta_type == IFA_LOCAL || (attribute->rta_type == IFA_ADDRESS && !change.address[0]))
            inet_ntop(AF_INET, RTA_DATA(attribute), change.address, sizeof change.address);
    callback(&change);
}

static void *monitor(void *unused)
{
    char buffer[8192];
    ssize_t length;
    struct pollfd readable = { netlink, POLLIN };
    while (!stopping)
        if (poll(&readable, 1, 200) > 0 && (length = recv(netlink, buffer, sizeof buffer, 0)) > 0)
                for (struct nlmsghdr *message = (struct nlmsghdr *)buffer; NLMSG_OK(message, length); message = NLMSG_NEXT(message, length))
                if (message->nlmsg_type == RTM_NEWADDR || message->nlmsg_type == RTM_DELADDR)
                    report(message);
    return NULL;
}

int StartMonitoringIPChanges(ip_change_callback ip_change)
{
    struct sockaddr_nl address = { .nl_family = AF_NETLINK, .nl_groups = RTMGRP_IPV4_IFADDR };
    if (netlink >= 0)
        return -1;
    netlink = socket(AF_NETLINK, SOCK_RAW, NETLINK_ROUTE);
    if (netlink < 0 || bind(netlink, (struct sockaddr *)&address, sizeof address) != 0) {
        close(netlink);
        netlink = -1;
        return -1;
    }
    callback = ip_change;
    stopping = 0;
    return pthread_create(&thread, NULL, monitor, NULL) == 0 ? 0 : -1;
}

void StopMonitoringIPChanges(void)
{
    if (netlink < 0)
        return;
    stopping = 1;
    pthread_join(thread, NULL);
    close(netlink);
    netlink = -1;
}
