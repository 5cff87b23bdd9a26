/* Stand-in for the ICMP calls of Windows' Iphlpapi.dll: IcmpSendEcho2Ex sends a real ICMP echo
 * from the given source address of this machine (a raw socket bound to it; needs root) and fills
 * one ICMP_ECHO_REPLY. On failure it returns 0 with the IP_STATUS code as the last error (errno). */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <errno.h>
#include <poll.h>
#include <time.h>
#include <unistd.h>
#include <netinet/in.h>
#include <netinet/ip.h>
#include <netinet/ip_icmp.h>
#include <sys/socket.h>

#define IP_REQ_TIMED_OUT 11010
#define IP_GENERAL_FAILURE 11050

typedef struct { uint8_t Ttl, Tos, Flags, OptionsSize; void *OptionsData; } IP_OPTION_INFORMATION;
typedef struct {
    uint32_t Address, Status, RoundTripTime;
    uint16_t DataSize, Reserved;
    void *Data;
    IP_OPTION_INFORMATION Options;
} ICMP_ECHO_REPLY;

void *IcmpCreateFile(void)
{
    return calloc(1, sizeof(uint16_t));
}

static uint16_t checksum(const uint8_t *p, size_t n)
{
    uint32_t sum = 0;
    for (size_t i = 0; i + 1 < n; i += 2)
        sum += (uint32_t)p[i] << 8 | p[i + 1];
    if (n & 1)
        sum += (uint32_t)p[n - 1] << 8;
    while (sum >> 16)
        sum = (sum & 0xffff) + (sum >> 16);
    return htons((uint16_t)~sum);
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

uint32_t IcmpSendEcho2Ex(uint16_t *handle, void *event, void *apc, void *apcContext, uint32_t source,
                         uint32_t destination, const void *data, uint16_t size, IP_OPTION_INFORMATION *options,
                         void *replyBuffer, uint32_t replySize, uint32_t timeout)
{
    uint8_t packet[65536];
    uint16_t id = htons((uint16_t)getpid()), seq = htons(++*handle);
    struct sockaddr_in src = { .sin_family = AF_INET, .sin_addr.s_addr = source };
    struct sockaddr_in dst = { .sin_family = AF_INET, .sin_addr.s_addr = destination };
    int s = socket(AF_INET, SOCK_RAW, IPPROTO_ICMP), ttl = options && options->Ttl ? options->Ttl : 128;
    if (s < 0 || replySize < sizeof(ICMP_ECHO_REPLY) + size || bind(s, (struct sockaddr *)&src, sizeof src)) {
        if (s >= 0)
            close(s);
        errno = IP_GENERAL_FAILURE;
        return 0;
    }
    setsockopt(s, IPPROTO_IP, IP_TTL, &ttl, sizeof ttl);
    struct icmphdr *req = (struct icmphdr *)packet;
    memset(req, 0, sizeof *req);
    req->type = ICMP_ECHO;
    req->un.echo.id = id;
    req->un.echo.sequence = seq;
    memcpy(packet + sizeof *req, data, size);
    req->checksum = checksum(packet, sizeof *req + size);
    long start = now_ms();
    sendto(s, packet, sizeof *req + size, 0, (struct sockaddr *)&dst, sizeof dst);
    for (long left = timeout; left > 0; left = timeout - (now_ms() - start)) {
        struct pollfd p = { .fd = s, .events = POLLIN };
        if (poll(&p, 1, (int)left) <= 0)
            break;
        ssize_t n = recv(s, packet, sizeof packet, 0);
        struct iphdr *ip = (struct iphdr *)packet;
        if (n < (ssize_t)sizeof *ip || n < ip->ihl * 4 + (ssize_t)sizeof(struct icmphdr))
            continue;
        struct icmphdr *rep = (struct icmphdr *)(packet + ip->ihl * 4);
        if (rep->type != ICMP_ECHOREPLY || ip->saddr != destination || rep->un.echo.id != id || rep->un.echo.sequence != seq)
            continue;
        ICMP_ECHO_REPLY *r = replyBuffer;
        uint16_t got = (uint16_t)(n - ip->ihl * 4 - sizeof *rep);
        memset(r, 0, sizeof *r);
        r->Address = ip->saddr;
        r->RoundTripTime = (uint32_t)(now_ms() - start);
        r->DataSize = got < size ? got : size;
        r->Data = (uint8_t *)replyBuffer + sizeof *r;
        memcpy(r->Data, (uint8_t *)rep + sizeof *rep, r->DataSize);
        r->Options.Ttl = ip->ttl;
        r->Options.Tos = ip->tos;
        close(s);
        return 1;
    }
    close(s);
    errno = IP_REQ_TIMED_OUT;
    return 0;
}
