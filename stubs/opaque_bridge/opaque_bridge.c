/*
 * Stand-in for opaque_bridge, the native OPAQUE client library, which no registry serves. It keeps
 * the contract NativeOpaqueClient and CloudBackupService rely on with a keyed challenge and
 * response over HMAC-SHA256 (libcrypto), not OPAQUE itself. Its server half is the Cloud Backup
 * stand-in in stubs/Eldalia.Stubs.
 *
 *   base     = HMAC(salt, credential id || 0 || password)    never leaves the client
 *   verifier = HMAC(base, "verifier"), export key = HMAC(base, "export")
 *   registration: response = salt; upload = salt || verifier
 *   login:        request = client nonce; response = salt || server nonce || HMAC(verifier, "server" || nonces)
 *                 finalization = HMAC(verifier, "client" || nonces), session key = HMAC(verifier, "session" || nonces)
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

#define N 32

typedef struct { uint8_t *ptr; size_t len; } Buf;

static int put(Buf *out, const uint8_t *data, size_t len)
{
    out->ptr = malloc(len);
    out->len = out->ptr ? len : 0;
    if (!out->ptr) return -1;
    memcpy(out->ptr, data, len);
    return 0;
}

static void mac(const uint8_t *key, const char *label, const uint8_t *a, size_t a_len,
                const uint8_t *b, size_t b_len, uint8_t out[N])
{
    uint8_t msg[64 + 2 * N];
    size_t label_len = strlen(label);
    memcpy(msg, label, label_len);
    memcpy(msg + label_len, a, a_len);
    memcpy(msg + label_len + a_len, b, b_len);
    HMAC(EVP_sha256(), key, N, msg, label_len + a_len + b_len, out, NULL);
}

/* base, verifier and export key from the password, the salt and the credential id. */
static int derive(const uint8_t *password, size_t password_len, const uint8_t *salt,
                  const uint8_t *credential_id, size_t credential_id_len,
                  uint8_t verifier[N], uint8_t export_key[N])
{
    size_t len = credential_id_len + 1 + password_len;
    uint8_t *msg = malloc(len ? len : 1), base[N];
    if (!msg) return -1;
    if (credential_id_len) memcpy(msg, credential_id, credential_id_len);
    msg[credential_id_len] = 0;
    if (password_len) memcpy(msg + credential_id_len + 1, password, password_len);
    HMAC(EVP_sha256(), salt, N, msg, len, base, NULL);
    OPENSSL_cleanse(msg, len);
    free(msg);
    mac(base, "verifier", NULL, 0, NULL, 0, verifier);
    mac(base, "export", NULL, 0, NULL, 0, export_key);
    OPENSSL_cleanse(base, N);
    return 0;
}

static int nonce(Buf *request, Buf *state)
{
    uint8_t n[N];
    if (RAND_bytes(n, N) != 1) return -1;
    return put(request, n, N) || put(state, n, N);
}

int opaque_client_registration_start(const uint8_t *password, size_t password_len, Buf *request, Buf *state)
{
    (void)password; (void)password_len;
    return nonce(request, state);
}

int opaque_client_registration_finish(const uint8_t *password, size_t password_len,
    const uint8_t *state, size_t state_len, const uint8_t *response, size_t response_len,
    const uint8_t *credential_id, size_t credential_id_len, Buf *upload, Buf *export_key)
{
    uint8_t record[2 * N], key[N];
    (void)state; (void)state_len;
    if (response_len != N) return 1;
    memcpy(record, response, N);
    if (derive(password, password_len, response, credential_id, credential_id_len, record + N, key)) return -1;
    return put(upload, record, 2 * N) || put(export_key, key, N);
}

int opaque_client_login_start(const uint8_t *password, size_t password_len, Buf *request, Buf *state)
{
    (void)password; (void)password_len;
    return nonce(request, state);
}

int opaque_client_login_finish(const uint8_t *password, size_t password_len,
    const uint8_t *state, size_t state_len, const uint8_t *response, size_t response_len,
    const uint8_t *credential_id, size_t credential_id_len,
    Buf *finalization, Buf *session_key, Buf *export_key)
{
    uint8_t verifier[N], key[N], expected[N], fin[N], session[N];
    const uint8_t *salt = response, *server_nonce = response + N, *server_mac = response + 2 * N;
    if (state_len != N || response_len != 3 * N) return 1;
    if (derive(password, password_len, salt, credential_id, credential_id_len, verifier, key)) return -1;
    mac(verifier, "server", state, N, server_nonce, N, expected);
    /* Another password gives another verifier: the server's MAC does not check out. */
    if (CRYPTO_memcmp(expected, server_mac, N) != 0) return 2;
    mac(verifier, "client", state, N, server_nonce, N, fin);
    mac(verifier, "session", state, N, server_nonce, N, session);
    return put(finalization, fin, N) || put(session_key, session, N) || put(export_key, key, N);
}

void opaque_buf_free(Buf buf)
{
    if (buf.ptr) OPENSSL_cleanse(buf.ptr, buf.len);
    free(buf.ptr);
}
