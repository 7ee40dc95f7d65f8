/*
 * Stand-in for a network printer's SNMP agent, for the test network only (stubs/testnet.sh).
 * Usage: snmpagent ADDRESS NAME. Listens on UDP port 161 of ADDRESS and answers an SNMPv1
 * GetRequest for hrDeviceDescr (1.3.6.1.2.1.25.3.2.1.3.1) with NAME, echoing the request's id and
 * community; other OIDs get the error noSuchName. Like the printers the installer was written for,
 * it writes the lengths of the message, the PDU and the variable-binding list in the long form
 * 0x81 nn, so that with community "public" and a 4-byte request id the name starts at byte 49.
 */
#include <arpa/inet.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>

static const unsigned char DEVICE_DESCR[] = { 0x2B, 6, 1, 2, 1, 25, 3, 2, 1, 3, 1 };

/* Reads the type and length at *at; returns the length and moves *at to the value, or -1. */
static int read_tlv(const unsigned char *buf, int size, int *at, int type)
{
    if (*at + 2 > size || buf[*at] != type)
    {
        return -1;
    }
    int length = buf[*at + 1];
    *at += 2;
    if (length & 0x80)
    {
        int bytes = length & 0x7F;
        for (length = 0; bytes-- > 0 && *at < size; (*at)++)
        {
            length = length << 8 | buf[*at];
        }
    }
    return *at + length <= size ? length : -1;
}

/* Appends type, length (long form when asked) and value at out; returns the bytes written. */
static int write_tlv(unsigned char *out, int type, int long_form, const unsigned char *value, int length)
{
    int at = 0;
    out[at++] = type;
    if (long_form)
    {
        out[at++] = 0x81;
    }
    out[at++] = length;
    if (length > 0)
    {
        memmove(out + at, value, length);
    }
    return at + length;
}

int main(int argc, char **argv)
{
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(161) };
    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (argc != 3 || inet_pton(AF_INET, argv[1], &address.sin_addr) != 1 ||
        bind(sock, (struct sockaddr *)&address, sizeof address) != 0)
    {
        fprintf(stderr, "usage: snmpagent ADDRESS NAME (as root)\n");
        return 1;
    }
    for (;;)
    {
        unsigned char in[1500], value[160], varbind[256], list[300], pdu[400], message[600], reply[700];
        struct sockaddr_in peer;
        socklen_t peer_size = sizeof peer;
        int size = recvfrom(sock, in, sizeof in, 0, (struct sockaddr *)&peer, &peer_size);
        int at = 0, community_at, community, id_at, id, oid;
        if (size <= 0 || read_tlv(in, size, &at, 0x30) < 0 || read_tlv(in, size, &at, 0x02) != 1 || in[at++] != 0)
        {
            continue;
        }
        community = read_tlv(in, size, &at, 0x04);
        community_at = at;
        at += community;
        if (community < 0 || community > 64 || read_tlv(in, size, &at, 0xA0) < 0)
        {
            continue;
        }
        id = read_tlv(in, size, &at, 0x02);
        id_at = at;
        at += id;
        int status = id < 1 || id > 8 ? -1 : read_tlv(in, size, &at, 0x02);
        at += status;
        int index = status < 0 ? -1 : read_tlv(in, size, &at, 0x02);
        at += index;
        if (index < 0 || read_tlv(in, size, &at, 0x30) < 0 || read_tlv(in, size, &at, 0x30) < 0 ||
            (oid = read_tlv(in, size, &at, 0x06)) < 0 || oid > 64)
        {
            continue;
        }
        int found = oid == sizeof DEVICE_DESCR && memcmp(in + at, DEVICE_DESCR, oid) == 0;
        int name = strlen(argv[2]) > 64 ? 64 : strlen(argv[2]);
        int n = write_tlv(value, 0x06, 0, in + at, oid);
        n += found ? write_tlv(value + n, 0x04, 0, (unsigned char *)argv[2], name) : write_tlv(value + n, 0x05, 0, NULL, 0);
        n = write_tlv(varbind, 0x30, 0, value, n);
        n = write_tlv(list, 0x30, 1, varbind, n);
        int p = write_tlv(pdu, 0x02, 0, in + id_at, id);
        p += write_tlv(pdu + p, 0x02, 0, (unsigned char[]){ found ? 0 : 2 }, 1);
        p += write_tlv(pdu + p, 0x02, 0, (unsigned char[]){ found ? 0 : 1 }, 1);
        memcpy(pdu + p, list, n);
        p += n;
        int m = write_tlv(message, 0x02, 0, (unsigned char[]){ 0 }, 1);
        m += write_tlv(message + m, 0x04, 0, in + community_at, community);
        m += write_tlv(message + m, 0xA2, 1, pdu, p);
        m = write_tlv(reply, 0x30, 1, message, m);
        sendto(sock, reply, m, 0, (struct sockaddr *)&peer, peer_size);
    }
}
