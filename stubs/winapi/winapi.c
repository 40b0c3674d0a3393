/*
 * Stand-in for the Windows API libraries (user32, kernel32, crypt32, advapi32) that the program
 * calls through DllImport. Mono on Linux has none of them; the program's App.config maps each
 * library name to this one (<dllmap>). It exports only the functions the program's jobs call,
 * each doing the plain thing on this host:
 *  - window messages: a registered message id per name (the same name gives the same id in every
 *    process); posting and message filters succeed, there being no other windows to reach or
 *    find;
 *  - console: the process already writes to its parent's terminal, so attaching and freeing
 *    succeed and there is no console window;
 *  - data protection: CryptProtectData/CryptUnprotectData encrypt and authenticate with a key of
 *    the calling user (or, with CRYPTPROTECT_LOCAL_MACHINE, of the machine), kept in a file the
 *    first call creates, so a blob round-trips for the same user and fails for another;
 *  - sessions: the "session" of a process is the user that owns it;
 *  - the service control manager does not exist here, so opening it fails.
 * Built by src/Security.csproj with gcc.
 */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

static __thread DWORD last_error;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_DATA 13
#define ERROR_CALL_NOT_IMPLEMENTED 120

DWORD GetLastError(void) { return last_error; }

/* ---- user32 ---------------------------------------------------------------------------- */

#define MSG_FIRST 0xC000
#define MSG_COUNT 0x4000
static char *registered[MSG_COUNT];

/* Names arrive as UTF-16 (CharSet.Unicode). Ids start from a hash of the name, so one name gets
 * one id in every process; a clash with another name moves on to the next free id. */
int RegisterWindowMessage(const uint16_t *name)
{
    char buf[1024];
    size_t n = 0;
    uint32_t h = 2166136261u;
    if (name == NULL || name[0] == 0) { last_error = ERROR_INVALID_DATA; return 0; }
    for (; name[n] != 0 && n < sizeof(buf) - 1; n++) {
        buf[n] = (char)(name[n] < 128 ? name[n] : '?');
        h = (h ^ name[n]) * 16777619u;
    }
    buf[n] = 0;
    for (uint32_t i = 0; i < MSG_COUNT; i++) {
        uint32_t slot = (h + i) % MSG_COUNT;
        if (registered[slot] == NULL) {
            registered[slot] = strdup(buf);
            return (int)(MSG_FIRST + slot);
        }
        if (strcmp(registered[slot], buf) == 0)
            return (int)(MSG_FIRST + slot);
    }
    last_error = ERROR_INVALID_DATA;
    return 0;
}

/* There are no other windows here to find. */
void *FindWindow(const uint16_t *className, const uint16_t *title) { return NULL; }

BOOL PostMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 1; }

int SendMessage(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 0; }

BOOL ChangeWindowMessageFilter(uint32_t msg, uint32_t flag) { return 1; }

/* ---- kernel32 -------------------------------------------------------------------------- */

BOOL AttachConsole(int32_t pid) { return 1; }

void *GetConsoleWindow(void) { return NULL; }

BOOL FreeConsole(void) { return 1; }

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

BOOL ProcessIdToSessionId(DWORD pid, DWORD *session)
{
    char path[64];
    struct stat st;
    snprintf(path, sizeof(path), "/proc/%u", pid);
    if (stat(path, &st) != 0) { last_error = ERROR_FILE_NOT_FOUND; return 0; }
    *session = (DWORD)st.st_uid;
    return 1;
}

/* ---- advapi32 -------------------------------------------------------------------------- */

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, DWORD access)
{
    last_error = ERROR_CALL_NOT_IMPLEMENTED;
    return NULL;
}

/* ---- crypt32: SHA-256, HMAC, and the protect/unprotect pair ---------------------------- */

typedef struct { uint32_t h[8]; uint64_t len; uint8_t buf[64]; size_t used; } sha256_ctx;

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(sha256_ctx *c, const uint8_t *p)
{
    uint32_t w[64], a, b, d, e, f, g, h, cc, t1, t2;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7]
             + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    a = c->h[0]; b = c->h[1]; cc = c->h[2]; d = c->h[3]; e = c->h[4]; f = c->h[5]; g = c->h[6]; h = c->h[7];
    for (int i = 0; i < 64; i++) {
        t1 = h + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & cc) ^ (b & cc));
        h = g; g = f; f = e; e = d + t1; d = cc; cc = b; b = a; a = t1 + t2;
    }
    c->h[0] += a; c->h[1] += b; c->h[2] += cc; c->h[3] += d; c->h[4] += e; c->h[5] += f; c->h[6] += g; c->h[7] += h;
}

static void sha256_init(sha256_ctx *c)
{
    static const uint32_t iv[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a,
                                   0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    memcpy(c->h, iv, sizeof(iv));
    c->len = 0;
    c->used = 0;
}

static void sha256_update(sha256_ctx *c, const void *data, size_t n)
{
    const uint8_t *p = data;
    c->len += n;
    while (n > 0) {
        size_t k = 64 - c->used < n ? 64 - c->used : n;
        memcpy(c->buf + c->used, p, k);
        c->used += k; p += k; n -= k;
        if (c->used == 64) { sha256_block(c, c->buf); c->used = 0; }
    }
}

static void sha256_final(sha256_ctx *c, uint8_t out[32])
{
    uint64_t bits = c->len * 8;
    uint8_t pad = 0x80, zero = 0, lenbuf[8];
    sha256_update(c, &pad, 1);
    while (c->used != 56) sha256_update(c, &zero, 1);
    for (int i = 0; i < 8; i++) lenbuf[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha256_update(c, lenbuf, 8);
    for (int i = 0; i < 8; i++) {
        out[4 * i] = (uint8_t)(c->h[i] >> 24); out[4 * i + 1] = (uint8_t)(c->h[i] >> 16);
        out[4 * i + 2] = (uint8_t)(c->h[i] >> 8); out[4 * i + 3] = (uint8_t)c->h[i];
    }
}

typedef struct { sha256_ctx inner; uint8_t opad[64]; } hmac_ctx;

static void hmac_init(hmac_ctx *m, const uint8_t key[32])
{
    uint8_t ipad[64];
    for (int i = 0; i < 64; i++) {
        uint8_t k = i < 32 ? key[i] : 0;
        ipad[i] = k ^ 0x36;
        m->opad[i] = k ^ 0x5c;
    }
    sha256_init(&m->inner);
    sha256_update(&m->inner, ipad, 64);
}

static void hmac_final(hmac_ctx *m, uint8_t out[32])
{
    sha256_ctx outer;
    uint8_t ih[32];
    sha256_final(&m->inner, ih);
    sha256_init(&outer);
    sha256_update(&outer, m->opad, 64);
    sha256_update(&outer, ih, 32);
    sha256_final(&outer, out);
}

typedef struct { DWORD cbData; uint8_t *pbData; } DATA_BLOB;

#define CRYPTPROTECT_LOCAL_MACHINE 0x4
#define MAGIC "WPD1"
#define NONCE_LEN 16
#define TAG_LEN 32
#define HEADER_LEN (4 + 4 + NONCE_LEN + 4)

static int read_full(int fd, uint8_t *p, size_t n)
{
    while (n > 0) {
        ssize_t r = read(fd, p, n);
        if (r <= 0) return -1;
        p += r; n -= (size_t)r;
    }
    return 0;
}

static int random_bytes(uint8_t *p, size_t n)
{
    int fd = open("/dev/urandom", O_RDONLY);
    int r;
    if (fd < 0) return -1;
    r = read_full(fd, p, n);
    close(fd);
    return r;
}

/* The user key lives in the home folder of the calling user; the machine key in a folder that
 * every user can read. The first call creates the key. */
static int load_key(int machine, uint8_t key[32])
{
    char dir[512], path[600];
    int fd;
    if (machine) {
        snprintf(dir, sizeof(dir), "/var/lib/winapi-stand-in");
    } else {
        struct passwd *pw = getpwuid(geteuid());
        if (pw == NULL || pw->pw_dir == NULL) return -1;
        snprintf(dir, sizeof(dir), "%s/.winapi-stand-in", pw->pw_dir);
    }
    snprintf(path, sizeof(path), "%s/protect.key", dir);
    for (int attempt = 0; attempt < 50; attempt++) {
        fd = open(path, O_RDONLY);
        if (fd >= 0) {
            int r = read_full(fd, key, 32);
            close(fd);
            if (r == 0) return 0;
            usleep(10000); /* another process is still writing it */
            continue;
        }
        mkdir(dir, machine ? 0755 : 0700);
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, machine ? 0644 : 0600);
        if (fd < 0) {
            if (errno == EEXIST) continue;
            return -1;
        }
        if (random_bytes(key, 32) != 0 || write(fd, key, 32) != 32) { close(fd); unlink(path); return -1; }
        close(fd);
        return 0;
    }
    return -1;
}

/* Derives the cipher and MAC keys of one blob from the user or machine key, its nonce and the
 * caller's optional entropy. */
static void derive(const uint8_t key[32], const uint8_t *nonce, const DATA_BLOB *entropy,
                   uint8_t enc[32], uint8_t mac[32])
{
    hmac_ctx m;
    uint8_t label;
    for (int i = 0; i < 2; i++) {
        label = (uint8_t)('E' + i);
        hmac_init(&m, key);
        sha256_update(&m.inner, &label, 1);
        sha256_update(&m.inner, nonce, NONCE_LEN);
        if (entropy != NULL && entropy->pbData != NULL)
            sha256_update(&m.inner, entropy->pbData, entropy->cbData);
        hmac_final(&m, i == 0 ? enc : mac);
    }
}

/* XORs data with the keystream HMAC(enc, counter), counter = 0, 1, ... */
static void keystream_xor(const uint8_t enc[32], uint8_t *data, size_t n)
{
    uint8_t block[32], ctr[8];
    hmac_ctx m;
    for (uint64_t i = 0; i * 32 < n; i++) {
        for (int b = 0; b < 8; b++) ctr[b] = (uint8_t)(i >> (8 * b));
        hmac_init(&m, enc);
        sha256_update(&m.inner, ctr, 8);
        hmac_final(&m, block);
        for (size_t j = 0; j < 32 && i * 32 + j < n; j++) data[i * 32 + j] ^= block[j];
    }
}

static void put32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (8 * i)); }
static uint32_t get32(const uint8_t *p) { return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24; }

/* Blob: "WPD1" | flags | nonce | description length | description | ciphertext | tag. The
 * description is UTF-8 (the caller's CharSet.Auto on this host). */
BOOL CryptProtectData(const DATA_BLOB *in, const char *description, const DATA_BLOB *entropy,
                      void *reserved, void *prompt, DWORD flags, DATA_BLOB *out)
{
    uint8_t key[32], enc[32], mac[32];
    uint32_t dlen = description ? (uint32_t)strlen(description) : 0;
    size_t total;
    uint8_t *blob;
    hmac_ctx m;
    int machine = (flags & CRYPTPROTECT_LOCAL_MACHINE) != 0;
    if (in == NULL || out == NULL) { last_error = ERROR_INVALID_DATA; return 0; }
    if (load_key(machine, key) != 0) { last_error = ERROR_ACCESS_DENIED; return 0; }
    total = HEADER_LEN + dlen + in->cbData + TAG_LEN;
    blob = malloc(total);
    if (blob == NULL) { last_error = ERROR_INVALID_DATA; return 0; }
    memcpy(blob, MAGIC, 4);
    put32(blob + 4, machine ? CRYPTPROTECT_LOCAL_MACHINE : 0);
    if (random_bytes(blob + 8, NONCE_LEN) != 0) { free(blob); last_error = ERROR_ACCESS_DENIED; return 0; }
    put32(blob + 8 + NONCE_LEN, dlen);
    if (dlen > 0) memcpy(blob + HEADER_LEN, description, dlen);
    if (in->cbData > 0) memcpy(blob + HEADER_LEN + dlen, in->pbData, in->cbData);
    derive(key, blob + 8, entropy, enc, mac);
    keystream_xor(enc, blob + HEADER_LEN + dlen, in->cbData);
    hmac_init(&m, mac);
    sha256_update(&m.inner, blob, total - TAG_LEN);
    hmac_final(&m, blob + total - TAG_LEN);
    out->pbData = blob;
    out->cbData = (DWORD)total;
    return 1;
}

BOOL CryptUnprotectData(const DATA_BLOB *in, char **description, const DATA_BLOB *entropy,
                        void *reserved, void *prompt, DWORD flags, DATA_BLOB *out)
{
    uint8_t key[32], enc[32], mac[32], tag[32];
    uint32_t dlen, diff = 0;
    size_t n;
    hmac_ctx m;
    const uint8_t *p = in ? in->pbData : NULL;
    if (p == NULL || out == NULL || in->cbData < HEADER_LEN + TAG_LEN || memcmp(p, MAGIC, 4) != 0) {
        last_error = ERROR_INVALID_DATA;
        return 0;
    }
    dlen = get32(p + 8 + NONCE_LEN);
    if (dlen > in->cbData - HEADER_LEN - TAG_LEN) { last_error = ERROR_INVALID_DATA; return 0; }
    n = in->cbData - HEADER_LEN - TAG_LEN - dlen;
    if (load_key((get32(p + 4) & CRYPTPROTECT_LOCAL_MACHINE) != 0, key) != 0) { last_error = ERROR_ACCESS_DENIED; return 0; }
    derive(key, p + 8, entropy, enc, mac);
    hmac_init(&m, mac);
    sha256_update(&m.inner, p, in->cbData - TAG_LEN);
    hmac_final(&m, tag);
    for (int i = 0; i < TAG_LEN; i++) diff |= (uint32_t)(tag[i] ^ p[in->cbData - TAG_LEN + i]);
    if (diff != 0) { last_error = ERROR_INVALID_DATA; return 0; }
    out->pbData = malloc(n > 0 ? n : 1);
    if (out->pbData == NULL) { last_error = ERROR_INVALID_DATA; return 0; }
    memcpy(out->pbData, p + HEADER_LEN + dlen, n);
    keystream_xor(enc, out->pbData, n);
    out->cbData = (DWORD)n;
    if (description != NULL) {
        *description = malloc(dlen + 1);
        if (*description != NULL) {
            memcpy(*description, p + HEADER_LEN, dlen);
            (*description)[dlen] = 0;
        }
    }
    return 1;
}
