/*
 * Stands in for Windows data protection (crypt32.dll's CryptProtectData and CryptUnprotectData, DPAPI)
 * where .NET runs without Windows: built as libcrypt32.dll.so, which .NET finds for [DllImport("crypt32.dll")].
 * Data is sealed for the current user with a key kept in $HOME/.zaldaren-dpapi-stand-in.key (mode 0600,
 * made on first use) and the caller's entropy; a sealed blob whose tag does not match (another user,
 * other entropy, altered bytes) is refused. A plain stand-in, not cryptography: it lets the code run.
 * Outputs are malloc'd, which is what Marshal.FreeHGlobal frees outside Windows.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

static const uint8_t MAGIC[4] = { 'Z', 'R', 'D', 'P' };
enum { NONCE = 16, TAG = 8, KEY = 32 };

static int read_key(const char *path, uint8_t key[KEY]) {
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    int ok = read(fd, key, KEY) == KEY;
    close(fd);
    return ok;
}

/* The first use makes the key: written aside, then linked into place, so two first uses agree on one. */
static int user_key(uint8_t key[KEY]) {
    const char *home = getenv("HOME");
    char path[4096], aside[4200];
    snprintf(path, sizeof path, "%s/.zaldaren-dpapi-stand-in.key", home ? home : "/tmp");
    if (read_key(path, key)) return 1;
    snprintf(aside, sizeof aside, "%s.%ld.%p", path, (long)getpid(), (void *)&home); /* one name a thread */
    int rnd = open("/dev/urandom", O_RDONLY);
    int fd = open(aside, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    int ok = rnd >= 0 && fd >= 0 && read(rnd, key, KEY) == KEY && write(fd, key, KEY) == KEY;
    if (rnd >= 0) close(rnd);
    if (fd >= 0) close(fd);
    if (ok) link(aside, path);
    unlink(aside);
    return read_key(path, key);
}

static uint64_t fnv(uint64_t h, const uint8_t *p, size_t n) {
    for (size_t i = 0; i < n; i++) { h ^= p[i]; h *= 1099511628211ULL; }
    return h;
}

static uint64_t seed(const uint8_t *key, const uint8_t *nonce, const DATA_BLOB *entropy) {
    uint64_t h = fnv(14695981039346656037ULL, key, KEY);
    h = fnv(h, nonce, NONCE);
    return entropy && entropy->pbData ? fnv(h, entropy->pbData, entropy->cbData) : h;
}

static void stream(uint64_t s, uint8_t *p, size_t n) {
    for (size_t i = 0; i < n; i++) {
        s ^= s << 13; s ^= s >> 7; s ^= s << 17;
        p[i] ^= (uint8_t)(s >> 24);
    }
}

int CryptProtectData(DATA_BLOB *in, const void *desc, DATA_BLOB *entropy, void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out) {
    (void)desc; (void)reserved; (void)prompt; (void)flags;
    uint8_t key[KEY];
    if (!in || !out || !user_key(key)) { errno = EINVAL; return 0; }
    size_t n = 4 + NONCE + in->cbData + TAG;
    uint8_t *b = malloc(n);
    int rnd = open("/dev/urandom", O_RDONLY);
    if (!b || rnd < 0 || read(rnd, b + 4, NONCE) != NONCE) { if (rnd >= 0) close(rnd); free(b); errno = EIO; return 0; }
    close(rnd);
    memcpy(b, MAGIC, 4);
    uint64_t s = seed(key, b + 4, entropy);
    uint64_t tag = fnv(s, in->pbData, in->cbData);
    memcpy(b + 4 + NONCE, in->pbData, in->cbData);
    stream(s, b + 4 + NONCE, in->cbData);
    memcpy(b + n - TAG, &tag, TAG);
    out->cbData = (uint32_t)n;
    out->pbData = b;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *desc, DATA_BLOB *entropy, void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out) {
    (void)desc; (void)reserved; (void)prompt; (void)flags;
    uint8_t key[KEY];
    if (!in || !out || in->cbData < 4 + NONCE + TAG || memcmp(in->pbData, MAGIC, 4) != 0 || !user_key(key)) { errno = EINVAL; return 0; }
    size_t n = in->cbData - 4 - NONCE - TAG;
    uint8_t *p = malloc(n ? n : 1);
    if (!p) { errno = ENOMEM; return 0; }
    memcpy(p, in->pbData + 4 + NONCE, n);
    uint64_t s = seed(key, in->pbData + 4, entropy), tag;
    stream(s, p, n);
    memcpy(&tag, in->pbData + in->cbData - TAG, TAG);
    if (fnv(s, p, n) != tag) { free(p); errno = EINVAL; return 0; }
    out->cbData = (uint32_t)n;
    out->pbData = p;
    return 1;
}
