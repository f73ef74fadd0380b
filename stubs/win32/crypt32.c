/* A stand-in for Windows' crypt32.dll (DPAPI), built as libcrypt32.so beside ModernPlayer.exe on every
 * OS but Windows, where Mono finds it for [DllImport("crypt32.dll")]. It holds only CryptProtectData
 * and CryptUnprotectData: the data is sealed to this user (a random key in ~/.dpapi-stand-in, readable
 * by this user alone, made at first use) and to the entropy, with AES-256-GCM keyed by
 * HMAC-SHA256(key, entropy). A blob is nonce (12 bytes), cipher text, tag (16 bytes). The output is
 * allocated with malloc, which the kernel32 stand-in's LocalFree frees. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

typedef struct { uint32_t size; unsigned char *data; } Blob;

enum { KEY = 32, NONCE = 12, TAG = 16 };

/* This user's key, made at first use; 1 when it could be read or made. */
static int user_key(unsigned char key[KEY])
{
    const char *home = getenv("HOME");
    char path[4096], made[4200];
    if (!home || snprintf(path, sizeof path, "%s/.dpapi-stand-in", home) >= (int)sizeof path) return 0;
    for (int tries = 0; tries < 2; tries++)
    {
        int fd = open(path, O_RDONLY);
        if (fd >= 0)
        {
            int ok = read(fd, key, KEY) == KEY;
            close(fd);
            return ok;
        }
        /* Written whole under another name, then linked into place, so no reader sees half a key. */
        snprintf(made, sizeof made, "%s.%d", path, (int)getpid());
        fd = open(made, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        if (fd < 0) return 0;
        int ok = RAND_bytes(key, KEY) == 1 && write(fd, key, KEY) == KEY;
        close(fd);
        if (ok && link(made, path) == 0) { unlink(made); return 1; }
        unlink(made);
    }
    return 0;
}

/* Seals (seal = 1) or opens in into out; 1 on success. */
static int run(const Blob *in, const Blob *entropy, Blob *out, int seal)
{
    unsigned char key[KEY], derived[KEY], nonce[NONCE];
    unsigned int derived_size = 0;
    if (!in || !out || !user_key(key)) return 0;
    if (!HMAC(EVP_sha256(), key, KEY, entropy && entropy->data ? entropy->data : (const unsigned char *)"",
              entropy ? entropy->size : 0, derived, &derived_size)) return 0;
    if (!seal && in->size < NONCE + TAG) return 0;
    size_t plain = seal ? in->size : in->size - NONCE - TAG;
    size_t total = seal ? NONCE + plain + TAG : plain;
    unsigned char *data = malloc(total ? total : 1);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n = 0, ok = data && ctx;
    if (seal)
    {
        ok = ok && RAND_bytes(nonce, NONCE) == 1
             && EVP_EncryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, derived, nonce) == 1
             && EVP_EncryptUpdate(ctx, data + NONCE, &n, in->data, (int)plain) == 1
             && EVP_EncryptFinal_ex(ctx, data + NONCE + n, &n) == 1
             && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG, data + NONCE + plain) == 1;
        if (ok) for (int i = 0; i < NONCE; i++) data[i] = nonce[i];
    }
    else
        ok = ok && EVP_DecryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, derived, in->data) == 1
             && EVP_DecryptUpdate(ctx, data, &n, in->data + NONCE, (int)plain) == 1
             && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG, in->data + NONCE + plain) == 1
             && EVP_DecryptFinal_ex(ctx, data + n, &n) == 1;   /* fails for other entropy or a changed blob */
    EVP_CIPHER_CTX_free(ctx);
    if (!ok) { free(data); return 0; }
    out->size = (uint32_t)total;
    out->data = data;
    return 1;
}

int CryptProtectData(Blob *in, const void *description, Blob *entropy, void *reserved, void *prompt,
                     uint32_t flags, Blob *out)
{
    return run(in, entropy, out, 1);
}

int CryptUnprotectData(Blob *in, void **description, Blob *entropy, void *reserved, void *prompt,
                       uint32_t flags, Blob *out)
{
    return run(in, entropy, out, 0);
}
