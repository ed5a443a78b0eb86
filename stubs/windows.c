/*
 * Stand-in for the Windows functions that SwitchDesk calls (user32, dxva2, kernel32, BCrypt),
 * so that the program runs under Mono on Linux. It is not Windows: monitors are lines of a
 * plain desk file (SWITCHDESK_DESK), an input that the program sets is written back there, and
 * the clipboard's text is a file (SWITCHDESK_CLIPBOARD, else the desk file's name + ".clipboard"),
 * and keys sent go to a stand-in for the focused app (the desk file's ".selection" and ".pasted").
 * AES-GCM hands on to OpenSSL's libcrypto. Built as libuser32.so, libdxva2.so and libBCrypt.so,
 * and put in LD_PRELOAD for kernel32, which Mono looks up in the process itself.
 *
 * Desk file lines:  monitor <maker> <product> <input> <inputs, comma separated> <name...>
 *                   device <pid> <type> <channel> <channels, 0 without Change Host> <name...>
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;

/* ---- the desk file ---- */

#define MAX_MONITORS 16
struct monitor { char maker[8], product[8], inputs[128], name[128]; int input; int line; };

static const char *desk_path(void) { return getenv("SWITCHDESK_DESK"); }

static int read_monitors(struct monitor *m)
{
    const char *path = desk_path();
    FILE *f = path ? fopen(path, "r") : NULL;
    char text[512];
    int count = 0, line = 0;
    if (!f) return 0;
    while (fgets(text, sizeof text, f) && count < MAX_MONITORS) {
        int used = 0;
        line++;
        if (sscanf(text, "monitor %7s %7s %d %127s %n", m[count].maker, m[count].product,
                   &m[count].input, m[count].inputs, &used) >= 4 && used > 0) {
            snprintf(m[count].name, sizeof m[count].name, "%s", text + used);
            m[count].name[strcspn(m[count].name, "\r\n")] = 0;
            m[count].line = line;
            count++;
        }
    }
    fclose(f);
    return count;
}

/* Rewrites one monitor's line with a new input, keeping every other line as it was. */
static BOOL write_input(const struct monitor *m, int input)
{
    const char *path = desk_path();
    FILE *f = fopen(path, "r");
    char *out = NULL, text[512];
    size_t size = 0;
    int line = 0;
    FILE *buffer = open_memstream(&out, &size);
    if (!f || !buffer) return 0;
    while (fgets(text, sizeof text, f)) {
        if (++line == m->line)
            fprintf(buffer, "monitor %s %s %d %s %s\n", m->maker, m->product, input, m->inputs, m->name);
        else
            fputs(text, buffer);
    }
    fclose(f);
    fclose(buffer);
    f = fopen(path, "w");
    if (!f) { free(out); return 0; }
    fwrite(out, 1, size, f);
    fclose(f);
    free(out);
    return 1;
}

static int monitor_at(intptr_t handle, struct monitor *m)
{
    struct monitor all[MAX_MONITORS];
    int count = read_monitors(all);
    if (handle < 1 || handle > count) return 0;
    *m = all[handle - 1];
    return 1;
}

static void to_wide(WCHAR *out, size_t room, const char *text)
{
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)text, *to = (char *)out;
    size_t left = strlen(text), space = (room - 1) * 2;
    iconv(convert, &in, &left, &to, &space);
    iconv_close(convert);
    *(WCHAR *)to = 0;
}

/* ---- user32: display monitors ---- */

typedef BOOL (*MONITORENUMPROC)(HANDLE, HANDLE, void *, intptr_t);

BOOL EnumDisplayMonitors(HANDLE hdc, void *clip, MONITORENUMPROC callback, intptr_t data)
{
    struct monitor m[MAX_MONITORS];
    int count = read_monitors(m);
    for (intptr_t i = 1; i <= count; i++)
        if (!callback((HANDLE)i, hdc, NULL, data)) break;
    return 1;
}

struct monitor_info { uint32_t size; int32_t rects[8]; uint32_t flags; WCHAR device[32]; };

BOOL GetMonitorInfoW(HANDLE display, struct monitor_info *info)
{
    char name[32];
    struct monitor m;
    if (!monitor_at((intptr_t)display, &m)) return 0;
    memset(info->rects, 0, sizeof info->rects);
    info->flags = (intptr_t)display == 1;
    snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", (int)(intptr_t)display);
    to_wide(info->device, 32, name);
    return 1;
}

struct display_device { uint32_t size; WCHAR name[32], string[128]; uint32_t flags; WCHAR id[128], key[128]; };

BOOL EnumDisplayDevicesW(const WCHAR *device, uint32_t index, struct display_device *info, uint32_t flags)
{
    char text[160];
    int display = 0;
    struct monitor m;
    /* device is \\.\DISPLAYn: the digits after the last letter name the monitor */
    for (const WCHAR *c = device; c && *c; c++) display = (*c >= '0' && *c <= '9') ? display * 10 + (*c - '0') : 0;
    if (index != 0 || !monitor_at(display, &m)) return 0;
    snprintf(text, sizeof text, "\\\\.\\DISPLAY%d\\Monitor0", display);
    to_wide(info->name, 32, text);
    to_wide(info->string, 128, m.name);
    snprintf(text, sizeof text, "MONITOR\\%s%s\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", m.maker, m.product, display - 1);
    to_wide(info->id, 128, text);
    to_wide(info->key, 128, "");
    info->flags = 1;
    return 1;
}

/* ---- dxva2: physical monitors and VCP ---- */

BOOL GetNumberOfPhysicalMonitorsFromHMONITOR(HANDLE display, uint32_t *count)
{
    struct monitor m;
    *count = monitor_at((intptr_t)display, &m) ? 1 : 0;
    return *count == 1;
}

struct physical_monitor { HANDLE handle; WCHAR description[128]; };

BOOL GetPhysicalMonitorsFromHMONITOR(HANDLE display, uint32_t count, struct physical_monitor *out)
{
    struct monitor m;
    if (count < 1 || !monitor_at((intptr_t)display, &m)) return 0;
    out[0].handle = display;
    to_wide(out[0].description, 128, m.name);
    return 1;
}

BOOL DestroyPhysicalMonitor(HANDLE handle) { return 1; }

BOOL GetVCPFeatureAndVCPFeatureReply(HANDLE handle, uint8_t code, void *type, uint32_t *current, uint32_t *maximum)
{
    struct monitor m;
    if (code != 0x60 || !monitor_at((intptr_t)handle, &m)) return 0;
    *current = m.input;
    if (maximum) *maximum = 0xFF;
    return 1;
}

BOOL SetVCPFeature(HANDLE handle, uint8_t code, uint32_t value)
{
    struct monitor m;
    return code == 0x60 && monitor_at((intptr_t)handle, &m) && write_input(&m, (int)value);
}

static void capabilities(const struct monitor *m, char *out, size_t room)
{
    char inputs[256] = "", list[128];
    snprintf(list, sizeof list, "%s", m->inputs);
    for (char *part = strtok(list, ","); part; part = strtok(NULL, ",")) {
        char hex[8];
        snprintf(hex, sizeof hex, "%s%02X", inputs[0] ? " " : "", atoi(part));
        strncat(inputs, hex, sizeof inputs - strlen(inputs) - 1);
    }
    snprintf(out, room, "(prot(monitor)type(LCD)model(%s)cmds(01 02 03 07 0C E3 F3)vcp(02 04 05 08 10 12 14(05 08 0B) 16 18 1A 60(%s) 62 AC AE B6 C6 C8 D6(01 04) DF)mccs_ver(2.1))",
             m->name, inputs);
}

BOOL GetCapabilitiesStringLength(HANDLE handle, uint32_t *length)
{
    char text[512];
    struct monitor m;
    if (!monitor_at((intptr_t)handle, &m)) return 0;
    capabilities(&m, text, sizeof text);
    *length = strlen(text) + 1;
    return 1;
}

BOOL CapabilitiesRequestAndCapabilitiesReply(HANDLE handle, char *out, uint32_t length)
{
    char text[512];
    struct monitor m;
    if (!monitor_at((intptr_t)handle, &m)) return 0;
    capabilities(&m, text, sizeof text);
    snprintf(out, length, "%s", text);
    return 1;
}

/* ---- kernel32: the console and global memory ---- */

BOOL AttachConsole(int process) { return 1; } /* Mono's output already goes to the terminal */

struct block { size_t size; unsigned char data[]; };

HANDLE GlobalAlloc(uint32_t flags, size_t bytes)
{
    struct block *b = calloc(1, sizeof *b + bytes);
    if (b) b->size = bytes;
    return b;
}
void *GlobalLock(HANDLE h) { return h ? ((struct block *)h)->data : NULL; }
BOOL GlobalUnlock(HANDLE h) { return 1; }
size_t GlobalSize(HANDLE h) { return h ? ((struct block *)h)->size : 0; }
HANDLE GlobalFree(HANDLE h) { free(h); return NULL; }

/* ---- user32: the clipboard, text only, kept in a file ---- */

#define CF_UNICODETEXT 13
static int clipboard_open;
static uint32_t own_writes;
static HANDLE last_read;

static void beside_desk(char *path, size_t room, const char *suffix)
{
    snprintf(path, room, "%s%s", desk_path() ? desk_path() : "/tmp/switchdesk", suffix);
}

static const char *clipboard_path(void)
{
    static char path[4096];
    const char *set = getenv("SWITCHDESK_CLIPBOARD");
    if (set) return set;
    beside_desk(path, sizeof path, ".clipboard");
    return path;
}

BOOL OpenClipboard(HANDLE owner) { if (clipboard_open) return 0; clipboard_open = 1; return 1; }
BOOL CloseClipboard(void) { int was = clipboard_open; clipboard_open = 0; return was; }

BOOL EmptyClipboard(void)
{
    FILE *f = fopen(clipboard_path(), "w");
    if (f) fclose(f);
    own_writes++;
    return f != NULL;
}

uint32_t GetClipboardSequenceNumber(void)
{
    struct stat s;
    if (stat(clipboard_path(), &s) != 0) return own_writes;
    return (uint32_t)(s.st_mtim.tv_sec * 1000003u + s.st_mtim.tv_nsec / 1000 + s.st_size) + own_writes;
}

uint32_t EnumClipboardFormats(uint32_t format)
{
    struct stat s;
    return format == 0 && stat(clipboard_path(), &s) == 0 && s.st_size > 0 ? CF_UNICODETEXT : 0;
}

HANDLE GetClipboardData(uint32_t format)
{
    FILE *f;
    char *text;
    long size;
    if (format != CF_UNICODETEXT || !(f = fopen(clipboard_path(), "r"))) return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    text = calloc(1, size + 1);
    size = fread(text, 1, size, f);
    fclose(f);
    GlobalFree(last_read); /* the clipboard owns what it hands out, until the next read */
    last_read = GlobalAlloc(0, (size + 1) * 2);
    to_wide(GlobalLock(last_read), size + 1, text);
    free(text);
    return last_read;
}

HANDLE SetClipboardData(uint32_t format, HANDLE data)
{
    if (format == CF_UNICODETEXT) {
        struct block *b = data;
        iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
        size_t chars = 0, left, space;
        char *in, *out, *text;
        FILE *f = fopen(clipboard_path(), "w");
        if (!f) return NULL;
        while (chars * 2 + 1 < b->size && ((WCHAR *)b->data)[chars]) chars++;
        left = chars * 2;
        space = chars * 4 + 1;
        text = calloc(1, space);
        in = (char *)b->data;
        out = text;
        iconv(convert, &in, &left, &out, &space);
        iconv_close(convert);
        fwrite(text, 1, out - text, f);
        fclose(f);
        free(text);
        own_writes++;
    }
    GlobalFree(data); /* Windows owns the data from here on; other formats are not kept */
    return (HANDLE)1;
}

uint32_t RegisterClipboardFormatW(const WCHAR *name)
{
    uint32_t hash = 0;
    for (; name && *name; name++) hash = hash * 31 + *name;
    return 0xC000 + hash % 0x3FFF;
}

/* ---- user32: keys ---- */

int16_t GetAsyncKeyState(int key) { return 0; } /* no key is ever held down here */

/* Copies one file's bytes into another ("w") or onto its end ("a"); nothing when the first is missing. */
static int copy_text(const char *from, const char *to, const char *mode)
{
    char buffer[4096];
    size_t size;
    FILE *in = fopen(from, "r"), *out;
    if (!in) return 0;
    out = fopen(to, mode);
    while (out && (size = fread(buffer, 1, sizeof buffer, in)) > 0) fwrite(buffer, 1, size, out);
    fclose(in);
    if (out) fclose(out);
    return out != NULL;
}

#define VK_CONTROL 0x11
#define KEYEVENTF_KEYUP 0x0002
/* INPUT as a keyboard event; the union (as large as MOUSEINPUT) is why the size given is the stride. */
struct input { uint32_t type; struct { uint16_t key, scan; uint32_t flags, time; void *extra; } keyboard; };

/* Stands in for the app with the focus: Ctrl+C copies the desk file's ".selection" file, if there
 * is one, to the clipboard (a write, so the sequence number moves even within one clock tick);
 * Ctrl+V appends the clipboard's text to its ".pasted" file. Other keys go nowhere. */
uint32_t SendInput(uint32_t count, void *inputs, int size)
{
    static int control;
    char selection[4096], pasted[4096];
    beside_desk(selection, sizeof selection, ".selection");
    beside_desk(pasted, sizeof pasted, ".pasted");
    for (uint32_t i = 0; i < count; i++) {
        const struct input *in = (const struct input *)((char *)inputs + (size_t)i * size);
        int down = !(in->keyboard.flags & KEYEVENTF_KEYUP);
        if (in->type != 1) continue;
        if (in->keyboard.key == VK_CONTROL) control = down;
        else if (control && down && in->keyboard.key == 'C' && copy_text(selection, clipboard_path(), "w")) own_writes++;
        else if (control && down && in->keyboard.key == 'V') copy_text(clipboard_path(), pasted, "a");
    }
    return count;
}

#define MAX_HOTKEYS 64
static struct { HANDLE window; int id; uint32_t modifiers, key; } hotkeys[MAX_HOTKEYS];
static int hotkey_count;

/* A key is free unless it is registered; the repeat flag does not make a key another. */
BOOL RegisterHotKey(HANDLE window, int id, uint32_t modifiers, uint32_t key)
{
    modifiers &= 0xF;
    for (int i = 0; i < hotkey_count; i++)
        if ((hotkeys[i].modifiers == modifiers && hotkeys[i].key == key)
            || (hotkeys[i].window == window && hotkeys[i].id == id)) return 0;
    if (hotkey_count == MAX_HOTKEYS) return 0;
    hotkeys[hotkey_count].window = window;
    hotkeys[hotkey_count].id = id;
    hotkeys[hotkey_count].modifiers = modifiers;
    hotkeys[hotkey_count++].key = key;
    return 1;
}

BOOL UnregisterHotKey(HANDLE window, int id)
{
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            hotkeys[i] = hotkeys[--hotkey_count];
            return 1;
        }
    return 0;
}

/* ---- BCrypt: AES-GCM, handed on to OpenSSL ---- */

#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_NOT_SUPPORTED 0xC00000BBu
#define STATUS_AUTH_TAG_MISMATCH 0xC000A002u

struct bcrypt_key { unsigned char secret[32]; int length; };

struct auth_info {
    uint32_t size, version;
    unsigned char *nonce; uint32_t nonce_length;
    unsigned char *auth_data; uint32_t auth_data_length;
    unsigned char *tag; uint32_t tag_length;
    unsigned char *mac_context; uint32_t mac_context_length;
    uint32_t aad_length; uint64_t data_length; uint32_t flags;
};

uint32_t BCryptOpenAlgorithmProvider(HANDLE *algorithm, const WCHAR *id, const WCHAR *implementation, uint32_t flags)
{
    static const char aes[] = "AES";
    for (int i = 0; i < 4; i++)
        if (id[i] != (WCHAR)aes[i]) return STATUS_NOT_SUPPORTED;
    *algorithm = malloc(1);
    return STATUS_SUCCESS;
}

/* Only the chaining mode is ever set, and GCM is the only mode here. */
uint32_t BCryptSetProperty(HANDLE object, const WCHAR *property, void *value, uint32_t size, uint32_t flags) { return STATUS_SUCCESS; }

uint32_t BCryptCloseAlgorithmProvider(HANDLE algorithm, uint32_t flags)
{
    if ((uintptr_t)algorithm > 0x1000) free(algorithm); /* small values are Windows' pseudo-handles */
    return STATUS_SUCCESS;
}

uint32_t BCryptGenerateSymmetricKey(HANDLE algorithm, HANDLE *key, void *object, uint32_t object_size,
                                    const unsigned char *secret, uint32_t length, uint32_t flags)
{
    struct bcrypt_key *k;
    if (length != 16 && length != 24 && length != 32) return STATUS_INVALID_PARAMETER;
    k = calloc(1, sizeof *k);
    memcpy(k->secret, secret, length);
    k->length = length;
    *key = k;
    return STATUS_SUCCESS;
}

/* The only blob is BCRYPT_KEY_DATA_BLOB: magic, version and length, then the key. */
uint32_t BCryptImportKey(HANDLE algorithm, HANDLE import_key, const WCHAR *blob_type, HANDLE *key, void *object,
                         uint32_t object_size, const unsigned char *blob, uint32_t blob_size, uint32_t flags)
{
    uint32_t header[3];
    if (blob_size < sizeof header) return STATUS_INVALID_PARAMETER;
    memcpy(header, blob, sizeof header);
    if (header[0] != 0x4d42444b || header[2] != blob_size - sizeof header) return STATUS_INVALID_PARAMETER;
    return BCryptGenerateSymmetricKey(algorithm, key, object, object_size, blob + sizeof header, header[2], flags);
}

uint32_t BCryptDestroyKey(HANDLE key) { free(key); return STATUS_SUCCESS; }

static uint32_t gcm(int encrypt, struct bcrypt_key *key, const unsigned char *input, int length,
                    struct auth_info *info, unsigned char *output, int *written)
{
    const EVP_CIPHER *cipher = key->length == 16 ? EVP_aes_128_gcm() : key->length == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int out = 0, last = 0, ok;
    ok = EVP_CipherInit_ex(ctx, cipher, NULL, NULL, NULL, encrypt)
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, info->nonce_length, NULL)
        && EVP_CipherInit_ex(ctx, NULL, NULL, key->secret, info->nonce, encrypt)
        && (info->auth_data_length == 0 || EVP_CipherUpdate(ctx, NULL, &out, info->auth_data, info->auth_data_length))
        && (length == 0 || EVP_CipherUpdate(ctx, output, &out, input, length))
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, info->tag_length, info->tag));
    if (ok && !EVP_CipherFinal_ex(ctx, output + out, &last)) {
        EVP_CIPHER_CTX_free(ctx);
        return encrypt ? STATUS_INVALID_PARAMETER : STATUS_AUTH_TAG_MISMATCH;
    }
    if (ok && encrypt) ok = EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, info->tag_length, info->tag);
    EVP_CIPHER_CTX_free(ctx);
    *written = length;
    return ok ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
}

uint32_t BCryptEncrypt(HANDLE key, const unsigned char *input, int length, void *padding, unsigned char *iv, int iv_length,
                       unsigned char *output, int room, int *written, int flags)
{
    return padding ? gcm(1, key, input, length, padding, output, written) : STATUS_NOT_SUPPORTED;
}

uint32_t BCryptDecrypt(HANDLE key, const unsigned char *input, int length, void *padding, unsigned char *iv, int iv_length,
                       unsigned char *output, int room, int *written, int flags)
{
    return padding ? gcm(0, key, input, length, padding, output, written) : STATUS_NOT_SUPPORTED;
}
