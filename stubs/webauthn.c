/*
 * Stand-in for the Windows Hello platform authenticator (webauthn.dll), for machines without
 * Windows; built as webauthn.dll.so beside the program. It is no authenticator and holds no keys:
 * MakeCredential makes a random credential id and records rp id, credential id, user id and a
 * signature counter as a line of the file named in ZALREVO_WEBAUTHN_STORE (else
 * webauthn-credentials.txt in the app's local folder); GetAssertion answers for a credential
 * recorded there with a placeholder signature. The structures follow the layouts the program
 * declares; strings are UTF-16.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <sys/random.h>
#include <sys/stat.h>

unsigned char *SHA256(const unsigned char *data, size_t count, unsigned char *digest); /* from libcrypto */

typedef struct { uint32_t version, length; uint8_t *json; uint16_t *hash; } Client;
typedef struct { uint32_t version; uint16_t *id, *name, *icon; } Rp;
typedef struct { uint32_t version, length; uint8_t *id; uint16_t *name, *icon, *display; } User;
typedef struct { uint32_t version, length; uint8_t *id; const uint16_t *type; } Credential;
typedef struct { uint32_t count; void *values; } Items;
typedef struct { uint32_t version, timeout; Items credentials, extensions; uint32_t attachment; int32_t resident; uint32_t verification, attestation, flags; uint8_t *cancellation; } MakeOptions;
typedef struct { uint32_t version, timeout; Items credentials, extensions; uint32_t attachment, verification, flags; void *appId, *usedAppId; uint8_t *cancellation; } GetOptions;
typedef struct { uint32_t version; const uint16_t *format; uint32_t authLength; uint8_t *auth; uint32_t dataLength; uint8_t *data; uint32_t decodeType; void *decoded; uint32_t objectLength; uint8_t *object; uint32_t idLength; uint8_t *id; } Attestation;
typedef struct { uint32_t version, authLength; uint8_t *auth; uint32_t signatureLength; uint8_t *signature; Credential credential; uint32_t userLength; uint8_t *user; } Assertion;
typedef struct { char rp[256]; uint8_t id[16], user[64]; uint32_t userLength, counter; } Record;

enum { CANCELLED = 0x800704C7, FAILED = 0x80004005, INVALID = 0x80070057, EXISTS = 0x8009000F, NOT_FOUND = 0x80090011, NOT_SUPPORTED = 0x80090029 };
static uint8_t cancelled[64][16];
static int cancels;
static Record records[256];
static int held;

uint32_t WebAuthNGetApiVersionNumber(void) { return 4; }
int32_t WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(int32_t *available) { *available = 1; return 0; }
int32_t WebAuthNGetCancellationId(uint8_t *id) { return getrandom(id, 16, 0) == 16 ? 0 : FAILED; }
int32_t WebAuthNCancelCurrentOperation(const uint8_t *id) { memcpy(cancelled[cancels++ % 64], id, 16); return 0; }
void WebAuthNFreeCredentialAttestation(void *value) { free(value); }
void WebAuthNFreeAssertion(void *value) { free(value); }

const char16_t *WebAuthNGetErrorName(int32_t error)
{
    switch ((uint32_t)error)
    {
        case 0: return u"Success";
        case NOT_SUPPORTED: return u"NotSupportedError";
        case EXISTS: return u"InvalidStateError";
        case NOT_FOUND: case CANCELLED: return u"NotAllowedError";
        default: return u"UnknownError";
    }
}

static int marked(const uint8_t *id)
{
    for (int i = 0; id && i < cancels && i < 64; i++) if (!memcmp(cancelled[i], id, 16)) return 1;
    return 0;
}

static FILE *store(const char *mode)
{
    char path[4096];
    const char *name = getenv("ZALREVO_WEBAUTHN_STORE"), *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (name && *name) return fopen(name, mode);
    snprintf(path, sizeof path, data && *data ? "%s/ZalreVo" : "%s/.local/share/ZalreVo", data && *data ? data : home ? home : ".");
    mkdir(path, 0700);
    strncat(path, "/webauthn-credentials.txt", sizeof path - strlen(path) - 1);
    return fopen(path, mode);
}

static void hex(char *out, const uint8_t *bytes, uint32_t count) { for (uint32_t i = 0; i < count; i++) sprintf(out + 2 * i, "%02x", bytes[i]); }
static uint32_t unhex(uint8_t *out, const char *text, uint32_t limit)
{
    uint32_t count = 0;
    unsigned int value;
    while (count < limit && sscanf(text + 2 * count, "%2x", &value) == 1) out[count++] = value;
    return count;
}

static void load(void)
{
    char id[64], user[160];
    FILE *file = store("r");
    for (held = 0; file && held < 256 && fscanf(file, "%255s %40s %140s %u", records[held].rp, id, user, &records[held].counter) == 4; held++)
    {
        unhex(records[held].id, id, 16);
        records[held].userLength = unhex(records[held].user, user, 64);
    }
    if (file) fclose(file);
}

static int save(void)
{
    char id[33], user[129];
    FILE *file = store("w");
    if (!file) return FAILED;
    for (int i = 0; i < held; i++)
    {
        hex(id, records[i].id, 16);
        hex(user, records[i].user, records[i].userLength);
        fprintf(file, "%s %s %s %u\n", records[i].rp, id, user, records[i].counter);
    }
    return fclose(file) ? FAILED : 0;
}

static int ascii(char *out, const uint16_t *text)
{
    int count = 0;
    for (; text && text[count] && count < 255; count++) out[count] = text[count] < 128 && text[count] > 32 ? text[count] : '?';
    out[count] = 0;
    return count;
}

static int find(const char *rp, const Items *allowed)
{
    const Credential *list = allowed->values;
    for (uint32_t a = 0; a < allowed->count; a++)
        for (int i = 0; i < held; i++)
            if (!strcmp(records[i].rp, rp) && list[a].length == 16 && !memcmp(records[i].id, list[a].id, 16)) return i;
    return -1;
}

/* Authenticator data: SHA-256 of the rp id, the flags user present and user verified, the counter. */
static void authenticatorData(uint8_t *out, const char *rp, uint32_t counter)
{
    SHA256((const uint8_t *)rp, strlen(rp), out);
    out[32] = 0x05;
    for (int i = 0; i < 4; i++) out[33 + i] = counter >> (24 - 8 * i);
}

int32_t WebAuthNAuthenticatorMakeCredential(void *window, const Rp *rp, const User *user, const Items *algorithms, const Client *client, const MakeOptions *options, Attestation **result)
{
    /* The attestation object: {"fmt": "none", "attStmt": {}, "authData": <37 bytes>} in CBOR. */
    static const uint8_t cbor[] = { 0xA3, 0x63, 'f', 'm', 't', 0x64, 'n', 'o', 'n', 'e', 0x67, 'a', 't', 't', 'S', 't', 'm', 't', 0xA0,
        0x68, 'a', 'u', 't', 'h', 'D', 'a', 't', 'a', 0x58, 37 };
    Record record = { 0 };
    if (!rp || !user || !user->id || !user->length || user->length > 64 || !user->name || !user->display || !client || !client->json || !options || !result) return INVALID;
    if (marked(options->cancellation)) return CANCELLED;
    if (!algorithms || !algorithms->count) return NOT_SUPPORTED;
    if (!ascii(record.rp, rp->id)) return INVALID;
    load();
    if (find(record.rp, &options->credentials) >= 0) return EXISTS;
    if (held == 256 || getrandom(record.id, 16, 0) != 16) return FAILED;
    memcpy(record.user, user->id, record.userLength = user->length);
    records[held++] = record;
    if (save()) return FAILED;
    Attestation *out = calloc(1, sizeof(Attestation) + sizeof cbor + 37 + 16);
    if (!out) return FAILED;
    out->version = 1;
    out->format = u"none";
    out->object = (uint8_t *)(out + 1);
    out->objectLength = sizeof cbor + 37;
    memcpy(out->object, cbor, sizeof cbor);
    out->auth = out->object + sizeof cbor;
    out->authLength = 37;
    authenticatorData(out->auth, record.rp, 0);
    out->id = out->auth + 37;
    out->idLength = 16;
    memcpy(out->id, record.id, 16);
    *result = out;
    return 0;
}

int32_t WebAuthNAuthenticatorGetAssertion(void *window, const uint16_t *rpId, const Client *client, const GetOptions *options, Assertion **result)
{
    char rp[256];
    uint8_t signed_[37 + 32];
    int index = -1;
    if (!ascii(rp, rpId) || !client || !client->json || !options || !result) return INVALID;
    if (marked(options->cancellation)) return CANCELLED;
    load();
    if (options->credentials.count) index = find(rp, &options->credentials);
    else for (int i = 0; i < held; i++) if (!strcmp(records[i].rp, rp)) index = i;
    if (index < 0) return NOT_FOUND;
    Record *record = &records[index];
    record->counter++;
    if (save()) return FAILED;
    Assertion *out = calloc(1, sizeof(Assertion) + 37 + 32 + 16 + record->userLength);
    if (!out) return FAILED;
    out->version = 1;
    out->auth = (uint8_t *)(out + 1);
    out->authLength = 37;
    authenticatorData(out->auth, rp, record->counter);
    /* Not a signature: a hash over what a real one would sign, authenticator data and the client data's hash. */
    memcpy(signed_, out->auth, 37);
    SHA256(client->json, client->length, signed_ + 37);
    out->signature = out->auth + 37;
    out->signatureLength = 32;
    SHA256(signed_, sizeof signed_, out->signature);
    out->credential = (Credential){ 1, 16, out->signature + 32, u"public-key" };
    memcpy(out->credential.id, record->id, 16);
    out->user = out->credential.id + 16;
    out->userLength = record->userLength;
    memcpy(out->user, record->user, record->userLength);
    *result = out;
    return 0;
}
