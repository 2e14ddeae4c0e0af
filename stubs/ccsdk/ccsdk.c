/* Stand-in for ccsdk.dll, the VPN client's native SDK, together with the service behind it (sign-in,
 * sign-up, password reset, devices, the tunnel server), none of which can be had here. gcc builds it
 * as libccsdk.so, which Mono loads for DllImport("ccsdk.dll"). Only the entry points that ccsdk.cs
 * declares in Api64 are here. Every callback runs before its entry point returns.
 *
 * The service's data are plain text files, a line each, tab-separated, in the folder that the
 * environment variable CCSDK_DATA names (the current folder when unset):
 *   accounts  username, password, one-time code that login asks for (empty: none), group, name, comment
 *   devices   username, udid, device name, platform, device key, secret
 *   outbox    recipient, code: the text messages that carry sign-up and password reset codes
 * The tunnel peer sends every packet straight back, an IPv4 packet with its addresses swapped. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*reply_cb)(void *user_data, const char *data, uint32_t sz);
typedef void (*bool_cb)(void *user_data, int ret);
typedef void (*keepalive_cb)(void *user_data, uint64_t download, uint64_t upload, uint16_t r);

typedef char field[256];

typedef struct {
    field platform, device, udid, key, error;
    field user;         /* signed in as, "" when not signed in */
    field signup_phone; /* whose sign-up code was checked */
    field reset_user;   /* whose password reset code was checked */
    int is_en, tunnel, hibernating;
    uint64_t download, upload;
    void *user_data, *packet_data;
    keepalive_cb keepalive;
    reply_cb packet;
} sdk_t;

#define COLS 6
typedef struct { field col[COLS]; } row_t;
typedef struct { row_t *row; int n; } table_t;

static void copy(char *to, const char *from) { snprintf(to, sizeof(field), "%s", from); }

static void path(char *out, const char *name)
{
    const char *dir = getenv("CCSDK_DATA");
    snprintf(out, 1024, "%s/%s", dir && *dir ? dir : ".", name);
}

static row_t *add(table_t *t)
{
    t->row = realloc(t->row, (t->n + 1) * sizeof *t->row);
    memset(&t->row[t->n], 0, sizeof *t->row);
    return &t->row[t->n++];
}

static table_t load(const char *name)
{
    table_t t = { NULL, 0 };
    char p[1024], line[COLS * sizeof(field)];
    path(p, name);
    FILE *f = fopen(p, "r");
    if (!f)
        return t;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line)
            continue;
        row_t *r = add(&t);
        char *s = line;
        for (int i = 0; i < COLS && s; i++) {
            char *tab = strchr(s, '\t');
            if (tab)
                *tab = 0;
            copy(r->col[i], s);
            s = tab ? tab + 1 : NULL;
        }
    }
    fclose(f);
    return t;
}

/* Writes the table back, each line up to its last non-empty column, and frees it. */
static void store(const char *name, table_t *t)
{
    char p[1024];
    path(p, name);
    FILE *f = fopen(p, "w");
    for (int i = 0; f && i < t->n; i++) {
        int n = COLS;
        while (n > 1 && !*t->row[i].col[n - 1])
            n--;
        for (int c = 0; c < n; c++)
            fprintf(f, c ? "\t%s" : "%s", t->row[i].col[c]);
        fputc('\n', f);
    }
    if (f)
        fclose(f);
    free(t->row);
}

/* The last row whose column a holds va and, when b >= 0, whose column b holds vb. */
static row_t *find(table_t *t, int a, const char *va, int b, const char *vb)
{
    for (int i = t->n - 1; i >= 0; i--)
        if (!strcmp(t->row[i].col[a], va) && (b < 0 || !strcmp(t->row[i].col[b], vb)))
            return &t->row[i];
    return NULL;
}

static void drop(table_t *t, row_t *r)
{
    memmove(r, r + 1, (t->row + t->n - r - 1) * sizeof *r);
    t->n--;
}

static unsigned rnd(void)
{
    unsigned v = 0;
    FILE *f = fopen("/dev/urandom", "rb");
    if (f) {
        if (fread(&v, sizeof v, 1, f) != 1)
            v = 0;
        fclose(f);
    }
    return v;
}

static int has_account(const char *username)
{
    table_t a = load("accounts");
    int ret = find(&a, 0, username, -1, NULL) != NULL;
    free(a.row);
    return ret;
}

/* "Sends" a new 6-digit code by appending it to the outbox. */
static void send_code(const char *to)
{
    char p[1024];
    path(p, "outbox");
    FILE *f = fopen(p, "a");
    if (f) {
        fprintf(f, "%s\t%06u\n", to, rnd() % 1000000);
        fclose(f);
    }
}


static void fail(sdk_t *s, const char *en, const char *zh) { copy(s->error, s->is_en ? en : zh); }

/* Appends s to out as a JSON string. */
static void json(char *out, const char *s)
{
    char *o = out + strlen(out);
    *o++ = '"';
    for (; *s; s++) {
        if (*s == '"' || *s == '\\')
            *o++ = '\\';
        if ((unsigned char)*s < 0x20)
            o += sprintf(o, "\\u%04x", *s);
        else
            *o++ = *s;
    }
    strcpy(o, "\"");
}

/* Signs the handle in as user, saves this device's line (moved to the end, so the last line of a
 * udid is its latest sign-in) and sends the sign-in reply. */
static void sign_in(sdk_t *s, const char *user, const char *secret, void *user_data, reply_cb callback)
{
    table_t d = load("devices");
    row_t *old = find(&d, 0, user, 1, s->udid), r = { 0 };
    if (old) {
        r = *old;
        drop(&d, old);
    }
    copy(s->user, user);
    copy(r.col[0], user);
    copy(r.col[1], s->udid);
    copy(r.col[2], s->device);
    copy(r.col[3], s->platform);
    if (*s->key)
        copy(r.col[4], s->key);
    copy(r.col[5], secret);
    *add(&d) = r;
    store("devices", &d);
    char out[4096] = "{\"username\":";
    json(out, r.col[0]);
    strcat(out, ",\"secret\":");
    json(out, r.col[5]);
    strcat(out, "}");
    callback(user_data, out, strlen(out));
}

void *ccCreateSDK(const char *platform, const char *device, const char *udid, const char *version, int is_en, void *user_data, keepalive_cb keepalive)
{
    sdk_t *s = calloc(1, sizeof *s);
    copy(s->platform, platform);
    copy(s->device, device);
    copy(s->udid, udid);
    s->is_en = is_en;
    s->user_data = user_data;
    s->keepalive = keepalive;
    return s;
}

int ccDestorySDK(sdk_t *s)
{
    free(s);
    return 1;
}

char *ccGetError(sdk_t *s) { return *s->error ? strdup(s->error) : NULL; }

void ccGetAuthentication(sdk_t *s, const char *name, void *user_data, reply_cb callback)
{
    *s->error = 0;
    table_t a = load("accounts");
    row_t *r = find(&a, 0, name, -1, NULL);
    char out[2048] = "{\"username\":";
    if (r) {
        json(out, r->col[0]);
        strcat(out, *r->col[2] ? ",\"totp\":true}" : ",\"totp\":false}");
        callback(user_data, out, strlen(out));
    } else {
        fail(s, "User does not exist", "用户不存在");
        callback(user_data, NULL, 0);
    }
    free(a.row);
}

void ccLogin(sdk_t *s, const char *username, const char *password, const char *totp, const char *u2f, void *user_data, reply_cb callback)
{
    *s->error = 0;
    table_t a = load("accounts");
    row_t *r = find(&a, 0, username, -1, NULL);
    if (!r || strcmp(r->col[1], password))
        fail(s, "Wrong username or password", "用户名或密码错误");
    else if (*r->col[2] && strcmp(r->col[2], totp))
        fail(s, "Wrong one-time code", "动态验证码错误");
    free(a.row);
    if (*s->error) {
        callback(user_data, NULL, 0);
        return;
    }
    char secret[33];
    for (int i = 0; i < 4; i++)
        sprintf(secret + 8 * i, "%08x", rnd());
    sign_in(s, username, secret, user_data, callback);
}

void ccSetDeviceKey(sdk_t *s, const char *pubkey)
{
    copy(s->key, pubkey);
    table_t d = load("devices");
    row_t *r = find(&d, 0, s->user, 1, s->udid);
    if (r)
        copy(r->col[4], pubkey);
    store("devices", &d);
}

void ccCheckSecret(sdk_t *s, const char *username, const char *secret, void *user_data, reply_cb callback)
{
    *s->error = 0;
    table_t d = load("devices");
    row_t *r = find(&d, 0, username, 1, s->udid);
    int ok = r && *r->col[5] && !strcmp(r->col[5], secret);
    free(d.row);
    if (ok)
        sign_in(s, username, secret, user_data, callback);
    else {
        fail(s, "Sign-in has expired, please log in again", "登录已过期，请重新登录");
        callback(user_data, NULL, 0);
    }
}

/* Signs in again with the secret saved on this device's latest line. */
void ccTransLogin(sdk_t *s, void *user_data, reply_cb callback)
{
    field user = "", secret = "";
    table_t d = load("devices");
    row_t *r = find(&d, 1, s->udid, -1, NULL);
    if (r) {
        copy(user, r->col[0]);
        copy(secret, r->col[5]);
    }
    free(d.row);
    ccCheckSecret(s, user, secret, user_data, callback);
}

void ccConnect(sdk_t *s, void *user_data, void *user_data2, void *user_data3, reply_cb callback, reply_cb packet, reply_cb connectionError)
{
    *s->error = 0;
    if (!*s->user) {
        fail(s, "Not signed in", "未登录");
        callback(user_data, NULL, 0);
        connectionError(user_data3, s->error, strlen(s->error));
        return;
    }
    s->packet = packet;
    s->packet_data = user_data2;
    s->tunnel = 1;
    char out[4096] = "{\"username\":";
    json(out, s->user);
    strcat(out, ",\"udid\":");
    json(out, s->udid);
    strcat(out, "}");
    callback(user_data, out, strlen(out));
}

int ccBlockTunWrite(sdk_t *s, const unsigned char *data, uint32_t len)
{
    if (!s->tunnel || s->hibernating) {
        fail(s, "The tunnel is not up", "隧道未连接");
        return -1;
    }
    unsigned char *p = malloc(len ? len : 1), addr[4];
    memcpy(p, data, len);
    if (len >= 20 && p[0] >> 4 == 4) {
        memcpy(addr, p + 12, 4);
        memcpy(p + 12, p + 16, 4);
        memcpy(p + 16, addr, 4);
    }
    s->upload += len;
    s->download += len;
    s->packet(s->packet_data, (const char *)p, len);
    free(p);
    return (int)len;
}

void ccDisconnect(sdk_t *s, void *user_data, bool_cb callback)
{
    int was_up = s->tunnel;
    *s->error = 0;
    if (!was_up)
        fail(s, "The tunnel is not up", "隧道未连接");
    s->tunnel = 0;
    callback(user_data, was_up);
}

int ccMakeAlive(sdk_t *s)
{
    if (s->hibernating)
        return 0;
    s->keepalive(s->user_data, s->download, s->upload, s->tunnel ? 1 : 0);
    return 1;
}

int ccHibernate(sdk_t *s)
{
    s->hibernating = 1;
    return 1;
}

int ccWakeup(sdk_t *s)
{
    s->hibernating = 0;
    return 1;
}

void ccSendSignupCode(sdk_t *s, const char *groupname, const char *phone, void *user_data, bool_cb callback)
{
    *s->error = 0;
    if (has_account(phone))
        fail(s, "This phone number is already registered", "该手机号已注册");
    else
        send_code(phone);
    callback(user_data, !*s->error);
}

/* Notes in checked whose code was checked, when code is the last one sent to them. */
static void check_code(sdk_t *s, char *checked, const char *to, const char *code, void *user_data, bool_cb callback)
{
    *s->error = 0;
    table_t o = load("outbox");
    row_t *r = find(&o, 0, to, -1, NULL);
    if (r && !strcmp(r->col[1], code))
        copy(checked, to);
    else
        fail(s, "Wrong verification code", "验证码错误");
    free(o.row);
    callback(user_data, !*s->error);
}

void ccCheckSignupCode(sdk_t *s, const char *groupname, const char *phone, const char *code, void *user_data, bool_cb callback)
{
    check_code(s, s->signup_phone, phone, code, user_data, callback);
}

void ccSignup(sdk_t *s, const char *groupname, const char *phone, const char *password, const char *name, const char *comment, void *user_data, bool_cb callback)
{
    *s->error = 0;
    if (strcmp(s->signup_phone, phone))
        fail(s, "The verification code has not been checked", "验证码未验证");
    else if (has_account(phone))
        fail(s, "This phone number is already registered", "该手机号已注册");
    else {
        table_t a = load("accounts");
        row_t *r = add(&a);
        copy(r->col[0], phone);
        copy(r->col[1], password);
        copy(r->col[3], groupname);
        copy(r->col[4], name);
        copy(r->col[5], comment);
        store("accounts", &a);
    }
    callback(user_data, !*s->error);
}

void ccSendResetPasswordCode(sdk_t *s, const char *username, void *user_data, bool_cb callback)
{
    *s->error = 0;
    if (has_account(username))
        send_code(username);
    else
        fail(s, "User does not exist", "用户不存在");
    callback(user_data, !*s->error);
}

void ccCheckResetPasswordCode(sdk_t *s, const char *username, const char *code, void *user_data, bool_cb callback)
{
    check_code(s, s->reset_user, username, code, user_data, callback);
}

/* A password that is too simple is refused with an error but a reply of 1, as the service does. */
void ccSetNewPassword(sdk_t *s, const char *username, const char *password, void *user_data, bool_cb callback)
{
    *s->error = 0;
    if (strcmp(s->reset_user, username)) {
        fail(s, "The verification code has not been checked", "验证码未验证");
        callback(user_data, 0);
        return;
    }
    if (strlen(password) < 8)
        fail(s, "Password is too simple", "密码太简单");
    else {
        table_t a = load("accounts");
        row_t *r = find(&a, 0, username, -1, NULL);
        if (r)
            copy(r->col[1], password);
        store("accounts", &a);
        *s->reset_user = 0;
    }
    callback(user_data, 1);
}

void ccGetDevices(sdk_t *s, void *user_data, reply_cb callback)
{
    *s->error = 0;
    if (!*s->user) {
        fail(s, "Not signed in", "未登录");
        callback(user_data, NULL, 0);
        return;
    }
    table_t d = load("devices");
    char *out = calloc(d.n + 1, 8192);
    strcpy(out, "[");
    for (int i = 0; i < d.n; i++) {
        row_t *r = &d.row[i];
        if (strcmp(r->col[0], s->user))
            continue;
        strcat(out, out[1] ? ",{\"udid\":" : "{\"udid\":");
        json(out, r->col[1]);
        strcat(out, ",\"name\":");
        json(out, r->col[2]);
        strcat(out, ",\"platform\":");
        json(out, r->col[3]);
        strcat(out, ",\"key\":");
        json(out, r->col[4]);
        strcat(out, strcmp(r->col[1], s->udid) ? ",\"current\":false}" : ",\"current\":true}");
    }
    strcat(out, "]");
    free(d.row);
    callback(user_data, out, strlen(out));
    free(out);
}

void ccDeleteDevice(sdk_t *s, const char *udid, void *user_data, bool_cb callback)
{
    *s->error = 0;
    table_t d = load("devices");
    row_t *r = find(&d, 0, s->user, 1, udid);
    if (r)
        drop(&d, r);
    else
        fail(s, "Device does not exist", "设备不存在");
    store("devices", &d);
    callback(user_data, r != NULL);
}
