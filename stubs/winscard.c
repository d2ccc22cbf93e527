/*
 * Stand-in for the PC/SC reader (winscard) and the tag on it, for machines without Windows; built
 * as winscard.dll.so beside the program. It offers the reader "ACS ACR122U PICC Interface 0", or
 * the names listed, separated by ';', in ZALREVO_PCSC_READERS (empty: no reader). The tag is the
 * file named in ZALREVO_PCSC_TAG (no file: no card), and its length says what it is: 180, 540 or
 * 924 bytes an NTAG213, 215 or 216 (Type 2), 1024 or 4096 bytes a MIFARE Classic 1K or 4K, any
 * other length a Type 4 tag whose NDEF file is the file's content. It answers the reader's storage
 * commands and the Type 4 APDUs, and writes every change back to the file. Strings are UTF-16.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { TYPE2, CLASSIC, TYPE4 };
#define NO_CARD 0x8010000C
static FILE *file;
static uint8_t memory[65536], key[6];
static char reader[256];
static long length;
static int kind, sector = -1, selected; /* selected: 0 none, 1 application, 2 CC file, 3 NDEF file */

static const char *readers(void) { const char *names = getenv("ZALREVO_PCSC_READERS"); return names ? names : "ACS ACR122U PICC Interface 0"; }

int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context) { *context = 1; return 0; }
int32_t SCardReleaseContext(intptr_t context) { return 0; }
int32_t SCardBeginTransaction(intptr_t card) { return file ? 0 : NO_CARD; }
int32_t SCardEndTransaction(intptr_t card, uint32_t disposition) { return 0; }

int32_t SCardListReaders(intptr_t context, const uint16_t *groups, uint16_t *out, uint32_t *size)
{
    const char *names = readers();
    uint32_t count = strlen(names) + 2;
    if (!*names) return 0x8010002E;
    if (out && *size < count) return 0x80100008;
    if (out) { for (uint32_t i = 0; i < count; i++) out[i] = i < count - 2 && names[i] != ';' ? (uint8_t)names[i] : 0; }
    *size = count;
    return 0;
}

int32_t SCardConnect(intptr_t context, const uint16_t *name, uint32_t share, uint32_t protocols, intptr_t *card, uint32_t *protocol)
{
    const char *names = readers(), *path = getenv("ZALREVO_PCSC_TAG");
    int count = 0;
    while (name[count] && count < 255) { reader[count] = name[count] < 128 ? name[count] : '?'; count++; }
    reader[count] = 0;
    for (const char *at = names; ; at += strcspn(at, ";") + 1)
    {
        if ((int)strcspn(at, ";") == count && !strncmp(at, reader, count)) break;
        if (!at[strcspn(at, ";")]) return 0x80100009;
    }
    if (!path || !(file = fopen(path, "r+b"))) return NO_CARD;
    length = fread(memory, 1, sizeof memory, file);
    kind = length == 180 || length == 540 || length == 924 ? TYPE2 : length == 1024 || length == 4096 ? CLASSIC : TYPE4;
    sector = -1; selected = 0;
    *card = 1; *protocol = 2;
    return 0;
}

int32_t SCardDisconnect(intptr_t card, uint32_t disposition) { if (file) fclose(file); file = NULL; return 0; }

int32_t SCardStatus(intptr_t card, uint16_t *name, uint32_t *size, uint32_t *state, uint32_t *protocol, uint8_t *atr, uint32_t *atrSize)
{
    /* Storage cards: the PC/SC part 3 ATR with the card name (1 Classic 1K, 2 Classic 4K, 3 Type 2). */
    uint8_t storage[20] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00,
        kind == TYPE2 ? 3 : length == 1024 ? 1 : 2 }, iso[5] = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
    uint32_t count = strlen(reader) + 2, atrCount = kind == TYPE4 ? 5 : 20;
    if (!file) return NO_CARD;
    for (int i = 1; i < 19; i++) storage[19] ^= storage[i];
    if (*size < count || *atrSize < atrCount) return 0x80100008;
    for (uint32_t i = 0; i < count; i++) name[i] = i < count - 2 ? (uint8_t)reader[i] : 0;
    memcpy(atr, kind == TYPE4 ? iso : storage, atrCount);
    *size = count; *atrSize = atrCount; *state = 6; *protocol = 2;
    return 0;
}

static uint32_t reply(uint8_t *out, const uint8_t *data, uint32_t count, int status)
{
    if (count) memcpy(out, data, count);
    out[count] = status >> 8; out[count + 1] = status;
    return count + 2;
}

static int store(long at, const uint8_t *data, uint32_t count)
{
    memcpy(memory + at, data, count);
    return fseek(file, at, SEEK_SET) == 0 && fwrite(data, 1, count, file) == count && fflush(file) == 0 ? 0x9000 : 0x6581;
}

static int first(int block) { return block < 128 ? block / 4 * 4 : block / 16 * 16; }

/* Storage commands of the reader: FF CA uid, FF B0 read, FF D6 update, FF 82 load key, FF 86 authenticate, FF 00 direct. */
static uint32_t storage(const uint8_t *in, uint32_t count, uint8_t *out)
{
    uint8_t uid[7] = { 0x04, 0x71, 0x34, 0x2A, 0x5B, 0x1C, 0x80 }, block[16],
        version[11] = { 0xD5, 0x43, 0, 0, 4, 4, 2, 1, 0, length == 180 ? 0x0F : length == 540 ? 0x11 : 0x13, 3 };
    int page = in[3], size = kind == TYPE2 ? 4 : 16, at = page * size, trailer = first(page) + (page < 128 ? 3 : 15);
    if (in[1] == 0xCA)
    {
        if (kind == TYPE2) { memcpy(uid, memory, 3); memcpy(uid + 3, memory + 4, 4); }
        if (kind == CLASSIC) memcpy(uid, memory, 4);
        return reply(out, uid, kind == CLASSIC ? 4 : 7, 0x9000);
    }
    if (in[1] == 0x82 && count == 11) { memcpy(key, in + 5, 6); return reply(out, 0, 0, 0x9000); }
    if (in[1] == 0x00 && count == 8 && in[5] == 0xD4 && in[6] == 0x42 && in[7] == 0x60 && kind == TYPE2)
        return reply(out, version, 11, 0x9000);
    if (kind == TYPE4) return reply(out, 0, 0, 0x6A81);
    if (in[1] == 0x86 && count == 10 && kind == CLASSIC)
    {
        page = in[7]; trailer = first(page) + (page < 128 ? 3 : 15);
        if (trailer * 16 >= length || in[8] != 0x60 || memcmp(key, memory + trailer * 16, 6)) { sector = -1; return reply(out, 0, 0, 0x6300); }
        sector = first(page);
        return reply(out, 0, 0, 0x9000);
    }
    if (kind == CLASSIC && first(page) != sector) return reply(out, 0, 0, 0x6982);
    if (in[1] == 0xB0 && count == 5 && at + in[4] <= length && in[4] <= 16)
    {
        memcpy(block, memory + at, in[4]);
        if (kind == CLASSIC && page == trailer) memset(block, 0, 6);
        return reply(out, block, in[4], 0x9000);
    }
    if (in[1] == 0xD6 && in[4] == size && count == 5u + size && at + size <= length) return reply(out, 0, 0, store(at, in + 5, size));
    return reply(out, 0, 0, 0x6300);
}

/* The NFC Forum Type 4 commands: SELECT the NDEF application or a file, READ BINARY, UPDATE BINARY. */
static uint32_t type4(const uint8_t *in, uint32_t count, uint8_t *out)
{
    static const uint8_t application[7] = { 0xD2, 0x76, 0x00, 0x00, 0x85, 0x01, 0x01 };
    uint8_t cc[15] = { 0x00, 0x0F, 0x20, 0x00, 0x3B, 0x00, 0x34, 0x04, 0x06, 0xE1, 0x04, length >> 8, length, 0x00, 0x00 };
    int offset = in[2] << 8 | in[3];
    const uint8_t *data = selected == 2 ? cc : memory;
    long size = selected == 2 ? 15 : length;
    if (in[1] == 0xA4 && in[2] == 4 && count >= 12 && in[4] == 7 && !memcmp(in + 5, application, 7)) { selected = 1; return reply(out, 0, 0, 0x9000); }
    if (in[1] == 0xA4 && in[2] == 0 && count == 7 && selected && in[5] == 0xE1 && (in[6] == 3 || in[6] == 4)) { selected = in[6] == 3 ? 2 : 3; return reply(out, 0, 0, 0x9000); }
    if (in[1] == 0xA4) return reply(out, 0, 0, 0x6A82);
    if (selected < 2) return reply(out, 0, 0, 0x6986);
    if (in[1] == 0xB0 && count == 5) return offset + in[4] <= size ? reply(out, data + offset, in[4], 0x9000) : reply(out, 0, 0, 0x6B00);
    if (in[1] == 0xD6 && count == 5u + in[4]) return selected != 3 ? reply(out, 0, 0, 0x6982) : offset + in[4] <= size ? reply(out, 0, 0, store(offset, in + 5, in[4])) : reply(out, 0, 0, 0x6B00);
    return reply(out, 0, 0, 0x6D00);
}

int32_t SCardTransmit(intptr_t card, const void *request, const uint8_t *in, uint32_t count, void *response, uint8_t *out, uint32_t *size)
{
    if (!file) return NO_CARD;
    if (count < 4 || *size < 258) return 0x80100004;
    *size = in[0] == 0xFF ? storage(in, count, out) : kind == TYPE4 && in[0] == 0x00 ? type4(in, count, out) : reply(out, 0, 0, 0x6E00);
    return 0;
}
