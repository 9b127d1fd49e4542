/*
 * A stand-in for crossinput_core, the maker's native library, which can't be had. It is built only
 * on this machine (as libcrossinput_core.so, by the tests project) and holds just the entry points
 * that code running here reaches: settings, the run gate, the setup wizard steps, the licence gate,
 * the entitlement operation and the account session parser. The others (vault, pairing, discovery,
 * connections, duplex, desk, clipboard, files) are reached only through classes that run on
 * Windows alone, so they are not stood in. Each entry point computes its answer from its input, in
 * the plainest form the callers describe; the licence verifier always refuses.
 */
#include <errno.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#include <cjson/cJSON.h>
#include <sodium.h>

#define CI_SETTINGS_VERSION 1
#define REFRESH_MARGIN_SECONDS 300

/* ---- Settings ---------------------------------------------------------------------------- */

/* The defaults of the C# record NativeSettings, written on first run. */
static const char default_settings[] =
    "{\"version\":1,\"selected_peer\":null,\"outbound_peers\":[],\"windows_peers\":[],"
    "\"auto_connect\":true,\"paused\":false,\"modifier_policy\":\"natural\","
    "\"scroll_scale_permille\":1000,\"clipboard_enabled\":true,\"setup_step\":0,"
    "\"setup_completed\":false,\"language\":\"auto\"}";

static bool settings_valid(const char *json, size_t length)
{
    cJSON *root = cJSON_ParseWithLength(json, length);
    const cJSON *version = cJSON_GetObjectItemCaseSensitive(root, "version");
    bool valid = cJSON_IsObject(root) && cJSON_IsNumber(version) && version->valuedouble == CI_SETTINGS_VERSION;
    cJSON_Delete(root);
    return valid;
}

bool ci_app_settings_save(const char *path, const uint8_t *json, size_t length)
{
    if (!path || !json || !settings_valid((const char *)json, length))
        return false;
    FILE *file = fopen(path, "wb");
    if (!file)
        return false;
    bool saved = fwrite(json, 1, length, file) == length;
    return fclose(file) == 0 && saved;
}

/* Creates each missing directory above path, like mkdir -p on its parent. */
static void make_parents(const char *path)
{
    char *copy = strdup(path);
    if (!copy)
        return;
    for (char *slash = strchr(copy + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = '\0';
        mkdir(copy, 0755);
        *slash = '/';
    }
    free(copy);
}

intptr_t ci_app_settings_load(const char *path, uint8_t *output, size_t capacity)
{
    if (!path)
        return -1;
    FILE *file = fopen(path, "rb");
    if (!file && errno == ENOENT) {
        make_parents(path);
        if (!ci_app_settings_save(path, (const uint8_t *)default_settings, strlen(default_settings)))
            return -1;
        file = fopen(path, "rb");
    }
    if (!file)
        return -1;
    char *json = NULL;
    long size = -1;
    if (fseek(file, 0, SEEK_END) == 0 && (size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0) {
        json = malloc(size > 0 ? (size_t)size : 1);
        if (json && fread(json, 1, (size_t)size, file) != (size_t)size)
            size = -1;
    }
    fclose(file);
    /* A file that isn't a settings object of this version is refused and left as it is. */
    intptr_t result = -1;
    if (json && size >= 0 && (size_t)size <= capacity && output && settings_valid(json, (size_t)size)) {
        memcpy(output, json, (size_t)size);
        result = (intptr_t)size;
    }
    free(json);
    return result;
}

/* ---- Run gate ---------------------------------------------------------------------------- */

/*
 * Actions: 0 closing, 1 start, 2 user pause, 3 emergency. A ticket stays valid while it is the
 * current one, nothing is suspended and the app isn't closing. A resume becomes pending when the
 * last suspension is restored after one that asked for it, and stays so until the next action.
 */
typedef struct {
    uint64_t ticket;
    uint8_t suspended;
    bool closing;
    bool intent;
    bool pending;
} AppGate;

intptr_t ci_app_gate_new(void)
{
    AppGate *gate = calloc(1, sizeof *gate);
    if (gate)
        gate->ticket = 1;
    return (intptr_t)gate;
}

void ci_app_gate_free(intptr_t handle)
{
    free((AppGate *)handle);
}

bool ci_app_gate_action(intptr_t handle, uint8_t action)
{
    AppGate *gate = (AppGate *)handle;
    if (action > 3)
        return false;
    gate->ticket++;
    gate->intent = false;
    gate->pending = false;
    if (action == 0)
        gate->closing = true;
    return true;
}

uint64_t ci_app_gate_ticket(intptr_t handle)
{
    return ((AppGate *)handle)->ticket;
}

bool ci_app_gate_valid(intptr_t handle, uint64_t ticket)
{
    AppGate *gate = (AppGate *)handle;
    return !gate->closing && !gate->suspended && ticket == gate->ticket;
}

bool ci_app_gate_suspend(intptr_t handle, uint8_t reason, bool intent)
{
    AppGate *gate = (AppGate *)handle;
    uint8_t before = gate->suspended;
    gate->ticket++;
    gate->suspended |= reason;
    if (gate->suspended && intent)
        gate->intent = true;
    return gate->suspended != before;
}

bool ci_app_gate_restore(intptr_t handle, uint8_t reason)
{
    AppGate *gate = (AppGate *)handle;
    uint8_t before = gate->suspended;
    gate->suspended &= (uint8_t)~reason;
    if (gate->suspended == before)
        return false;
    if (!gate->suspended) {
        gate->pending = gate->pending || gate->intent;
        gate->intent = false;
    }
    return true;
}

bool ci_app_gate_resume_pending(intptr_t handle)
{
    return ((AppGate *)handle)->pending;
}

bool ci_app_gate_available(intptr_t handle)
{
    AppGate *gate = (AppGate *)handle;
    return !gate->closing && !gate->suspended;
}

/* ---- Setup wizard ------------------------------------------------------------------------ */

/* Step n is shown only while the facts of steps 0 to n-1 (bits 1, 2, 4, 8) all hold. */
uint8_t ci_app_setup_step(uint8_t requested, uint8_t facts)
{
    uint8_t step = 0;
    if (requested > 4)
        requested = 4;
    while (step < requested && (facts & (1u << step)))
        step++;
    return step;
}

bool ci_app_setup_can_advance(uint8_t step, uint8_t facts)
{
    return step <= 4 && (facts & (1u << step));
}

/* ---- Licence gate ------------------------------------------------------------------------ */

/* Feature bits: 1 sharing, 2 clipboard. expires is Unix seconds, utc Unix milliseconds. */
typedef struct {
    uint8_t features;
    uint64_t expires;
} LicenseGate;

intptr_t ci_license_gate_new(void)
{
    return (intptr_t)calloc(1, sizeof(LicenseGate));
}

void ci_license_gate_free(intptr_t handle)
{
    free((LicenseGate *)handle);
}

void ci_license_gate_replace(intptr_t handle, uint8_t features, uint64_t expires, uint64_t utc, uint64_t tick)
{
    LicenseGate *gate = (LicenseGate *)handle;
    gate->features = features;
    gate->expires = expires;
}

bool ci_license_gate_allows(intptr_t handle, uint8_t feature, uint64_t utc, uint64_t tick)
{
    LicenseGate *gate = (LicenseGate *)handle;
    return feature && (gate->features & feature) == feature && utc / 1000 < gate->expires;
}

/* ---- JSON helpers ------------------------------------------------------------------------ */

/* Writes reply into output; 0 when there is none or it doesn't fit. */
static size_t emit(const cJSON *reply, uint8_t *output, size_t capacity)
{
    char *text = reply ? cJSON_PrintUnformatted(reply) : NULL;
    if (!text)
        return 0;
    size_t length = strlen(text);
    size_t written = output && length <= capacity ? length : 0;
    if (written)
        memcpy(output, text, length);
    cJSON_free(text);
    return written;
}

static const char *text_field(const cJSON *object, const char *name)
{
    const char *value = cJSON_GetStringValue(cJSON_GetObjectItemCaseSensitive(object, name));
    return value && *value ? value : NULL;
}

static bool seconds_field(const cJSON *object, const char *name, uint64_t *value)
{
    const cJSON *item = cJSON_GetObjectItemCaseSensitive(object, name);
    if (!cJSON_IsNumber(item) || item->valuedouble < 0 || item->valuedouble != (double)(uint64_t)item->valuedouble)
        return false;
    *value = (uint64_t)item->valuedouble;
    return true;
}

/* ---- Entitlement operation --------------------------------------------------------------- */

static cJSON *generate(void)
{
    unsigned char seed[crypto_sign_SEEDBYTES], public_key[crypto_sign_PUBLICKEYBYTES], secret_key[crypto_sign_SECRETKEYBYTES];
    char seed_hex[2 * sizeof seed + 1], public_hex[2 * sizeof public_key + 1];
    randombytes_buf(seed, sizeof seed);
    crypto_sign_seed_keypair(public_key, secret_key, seed);
    sodium_bin2hex(seed_hex, sizeof seed_hex, seed, sizeof seed);
    sodium_bin2hex(public_hex, sizeof public_hex, public_key, sizeof public_key);
    cJSON *reply = cJSON_CreateObject();
    cJSON_AddStringToObject(reply, "private_key_hex", seed_hex);
    cJSON_AddStringToObject(reply, "public_key_hex", public_hex);
    return reply;
}

/* Signs issuer, account, action and nonce, one to a line, with the device key. */
static cJSON *proof(const cJSON *request)
{
    const char *key = text_field(request, "private_key_hex");
    const char *issuer = text_field(request, "issuer");
    const char *account = text_field(request, "account_id");
    const char *action = text_field(request, "action");
    const char *nonce = text_field(request, "nonce");
    unsigned char seed[crypto_sign_SEEDBYTES], public_key[crypto_sign_PUBLICKEYBYTES], secret_key[crypto_sign_SECRETKEYBYTES];
    unsigned char signature[crypto_sign_BYTES];
    size_t seed_length = 0;
    if (!key || !issuer || !account || !action || !nonce || strlen(key) != 2 * sizeof seed
        || sodium_hex2bin(seed, sizeof seed, key, strlen(key), NULL, &seed_length, NULL) != 0 || seed_length != sizeof seed)
        return NULL;
    size_t size = strlen(issuer) + strlen(account) + strlen(action) + strlen(nonce) + 4;
    char *message = malloc(size);
    if (!message)
        return NULL;
    snprintf(message, size, "%s\n%s\n%s\n%s", issuer, account, action, nonce);
    crypto_sign_seed_keypair(public_key, secret_key, seed);
    crypto_sign_detached(signature, NULL, (const unsigned char *)message, strlen(message), secret_key);
    free(message);
    char public_hex[2 * sizeof public_key + 1], signature_hex[2 * sizeof signature + 1];
    sodium_bin2hex(public_hex, sizeof public_hex, public_key, sizeof public_key);
    sodium_bin2hex(signature_hex, sizeof signature_hex, signature, sizeof signature);
    cJSON *reply = cJSON_CreateObject();
    cJSON_AddStringToObject(reply, "public_key_hex", public_hex);
    cJSON_AddStringToObject(reply, "signature_hex", signature_hex);
    return reply;
}

/* No licence is ever granted here; the prior checkpoint goes back unchanged. */
static cJSON *verify(const cJSON *request)
{
    const cJSON *prior = cJSON_GetObjectItemCaseSensitive(request, "prior");
    cJSON *reply = cJSON_CreateObject();
    cJSON_AddStringToObject(reply, "status", "noLicense");
    cJSON_AddNumberToObject(reply, "expires_at", 0);
    cJSON_AddFalseToObject(reply, "input_sharing");
    cJSON_AddFalseToObject(reply, "clipboard_sync");
    cJSON_AddItemToObject(reply, "checkpoint", cJSON_IsObject(prior) ? cJSON_Duplicate(prior, true) : cJSON_CreateObject());
    return reply;
}

size_t ci_entitlement_operation(const uint8_t *input, size_t length, uint8_t *output, size_t capacity)
{
    if (!input || sodium_init() < 0)
        return 0;
    cJSON *request = cJSON_ParseWithLength((const char *)input, length);
    const char *operation = text_field(request, "operation");
    cJSON *reply = NULL;
    if (operation && strcmp(operation, "generate") == 0)
        reply = generate();
    else if (operation && strcmp(operation, "proof") == 0)
        reply = proof(request);
    else if (operation && strcmp(operation, "verify") == 0)
        reply = verify(request);
    size_t written = emit(reply, output, capacity);
    cJSON_Delete(request);
    cJSON_Delete(reply);
    return written;
}

/* ---- Account session --------------------------------------------------------------------- */

/*
 * kind 0: a token response of the account server; kind 1: the stored form written here before.
 * Both come out in the stored form AccountTokens reads. A fresh response that has already expired
 * is refused; a stored one may have expired, since it is then refreshed with its refresh token.
 */
size_t ci_auth_session_parse(const uint8_t *input, size_t length, uint64_t now, uint8_t kind, uint8_t *output, size_t capacity)
{
    if (!input || kind > 1)
        return 0;
    cJSON *root = cJSON_ParseWithLength((const char *)input, length);
    const cJSON *user = kind == 0 ? cJSON_GetObjectItemCaseSensitive(root, "user") : root;
    const char *access = text_field(root, "access_token");
    const char *refresh = text_field(root, "refresh_token");
    const char *user_id = text_field(user, kind == 0 ? "id" : "user_id");
    const char *email = cJSON_GetStringValue(cJSON_GetObjectItemCaseSensitive(user, "email"));
    uint64_t expires = 0, expires_in = 0;
    bool timed = seconds_field(root, "expires_at", &expires);
    if (!timed && kind == 0 && (timed = seconds_field(root, "expires_in", &expires_in)))
        expires = now + expires_in;
    size_t written = 0;
    if (cJSON_IsObject(root) && access && refresh && user_id && timed && (kind == 1 || expires > now)) {
        cJSON *session = cJSON_CreateObject();
        cJSON_AddStringToObject(session, "access_token", access);
        cJSON_AddStringToObject(session, "refresh_token", refresh);
        cJSON_AddStringToObject(session, "user_id", user_id);
        cJSON_AddNumberToObject(session, "expires_at", (double)expires);
        if (email)
            cJSON_AddStringToObject(session, "email", email);
        else
            cJSON_AddNullToObject(session, "email");
        written = emit(session, output, capacity);
        cJSON_Delete(session);
    }
    cJSON_Delete(root);
    return written;
}

/* True once now is within the refresh margin before expiry, or past it. */
bool ci_auth_refresh_needed(uint64_t expiry, uint64_t now)
{
    return now >= expiry || expiry - now <= REFRESH_MARGIN_SECONDS;
}
