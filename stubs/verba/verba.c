/*
 * Stand-in for Verba (the Verba-OW crypto library wbotho.dll), for Linux. Built as wbotho.dll (see
 * Makefile), it exports the functions Commons.Crypto's VerbaCrypto calls, with the signatures VerbaAPI
 * declares (x64: a C# char is one byte, ref a pointer, a StringBuilder a char buffer of its capacity + 1,
 * UnmanagedType.Bool an int), the status codes of VerbaErrorCode and the layouts of tagCheck_Status,
 * tagSpr_List, SIGN_INFO and USR_KEYS_INFO. A plain stand-in, no Verba cryptography and no secrecy (a
 * public value is the SHA-256 of its secret key, so it gives what the secret gives): OpenSSL's libcrypto
 * hashes (SHA-256) and ciphers (AES-256-CTR), every result is computed from its input, and a changed or
 * foreign input gets the matching code. The sessions and the driver slots are this process's.
 *
 * Key ids: an encryption key (E) has 10 characters, series (6) and number (4 decimal digits); a signature
 * key (S) 12, the id of the E key of its set and 2 more (0000010001, 000001000101).
 * Secret-key folder, key device, disk (CryptoInit/SignInit, InitKey, GetKeyID, verba_key_set):
 *   <folder>/<id>.key   the 32-byte secret key; the kind follows the id's length; the first by name counts.
 * Public-key directory (the base folder of CryptoInit/SignInit, and the base_dir the calls name):
 *   <base>/<id>.pub     304 bytes: id, zero-padded (13) | kind 'E' or 'S' (1) | status, 0 in force (1)
 *                       | public value: SHA-256 of the secret key (32) | owner's alias (121) | zeros (136)
 *   <base>/<series>.imm the directory's imito (AddOpenKey, SignSpr, CheckSpr): signer's id (13)
 *                       | SHA-256("spr", signer's secret key, each <series>*.pub by name: name, content) (32)
 * Encrypted data (37 bytes, 48 a recipient, then the data under AES-256-CTR with the content key and IV):
 *   "VbCR" | sender's id (11) | recipients (2) | IV (16) | SHA-256(content key, data), 4 bytes;
 *   a recipient: id (12) | content key XOR SHA-256(recipient's public value, IV, sender's public value) (32)
 *   | SHA-256(content key), 4 bytes. A recipient decrypts with its own secret key and the sender's public
 *   key; other keys are refused.
 * Signed data: data, 87 bytes a signature, an 11-byte tail "VbSIGN" | signatures (1) | data length (4).
 *   A signature: signer's id (13) | date, seconds since 1970 (4)
 *   | SHA-256(signer's public value, the id and date, data) (32) | zeros (38).
 *   A separate signature: one signature and the tail, the document's length in it (98 bytes).
 *   Signing uses the session's signature key; a name passed in must be its id (else E_KEY_NOT_FOUND), and
 *   that key's id is written back.
 *   Check status of a signature: 0 good, 1 data changed, 2 signer's public key not in the directory
 *   (check_file_sign_ex: not among the keys given).
 * Imito: the first 4 bytes of SHA-256(key, data); the key: SHA-256 of the two public values, lower number
 *   first, for ImitoFile / ImitoMem (one of the two the session's own key, the other in the directory);
 *   SHA-256("GK", secret key) for ImitoFileOnGK; the 32 bytes given for the *OnPassword calls.
 * Driver slots (InitKey, GetDrvInfo, ResetKeyEx): 16, each holding the E and S ids of a key device.
 * Arrays of public keys (EnCrypt*Ex, check_file_sign_ex): pointers to 304-byte keys, and their number, as
 * VerbaCrypto passes it. Arrays handed out (lists, statuses, sign info) are freed with FreeMemory.
 */
#define _DEFAULT_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define API __attribute__((visibility("default")))
#define SAME(field, n, id) ((id) && strlen(id) <= (n) && !strncmp((const char *)(field), (id), (n)))
typedef unsigned short W;
typedef unsigned char B;

enum { E_NO_MEM = 1, E_DRIVER = 3, E_IMMITO = 4, E_KEY_NOT_FOUND = 6, E_PARAM = 7, E_INIT = 8, E_MEM_LENGTH = 10,
       E_MEM_NOT_ENCRYPTED = 11, E_MEM_NOT_SIGNED = 12, E_OPEN_IN_FILE = 21, E_OPEN_OUT_FILE = 22, E_WRITE_FILE = 23,
       E_READ_FILE = 24, E_FILE_NOT_ENCRYPTED = 29, E_FILE_NOT_SIGNED = 30, E_DEVICE = 36, E_REDEFINE = 37,
       E_NO_FREE_SLOTS = 38, ERR_WRITE_SPR = 109, ERR_IMM = 111, ERR_CRE_DIR = 113, ERR_NO_KEY = 117,
       ERR_SPR_EMPTY = 120, ERR_KEY_HEAD = 121, ERR_FIND_SPR = 122, ERR_NO_IMM = 126, ERR_FLOP = 127 };
enum { PK = 304, HEAD = 37, REC = 48, SIG = 87, TAIL = 11, SLOTS = 16 };

typedef struct { char name[13], alias[121]; B position, status; uint32_t date; } check_status;   /* tagCheck_Status */
typedef struct { char key_id[13], key_type, key_status; } spr_list;                             /* tagSpr_List */
typedef struct { char nump[13], reg_num[8]; } sign_info;                                        /* SIGN_INFO */
typedef struct { char num[11], nump[13]; uint16_t keys_status; B version_high, version_low; uint32_t slot; } keys_info;
_Static_assert(sizeof(check_status) == 140 && sizeof(spr_list) == 15 && sizeof(sign_info) == 21 &&
               sizeof(keys_info) == 32, "VerbaAPI layouts");

typedef struct { char id[13]; B sec[32], pub[32]; } key;
static struct { int on; key k; char dir[4096], base[4096]; } ses[2];   /* CryptoInit (E key), SignInit (S key) */
static struct { int on; char num[11], nump[13]; } slot[SLOTS];
static const char *prefix = "";                                       /* for the scandir filter */

static EVP_MD_CTX *h0(void) { EVP_MD_CTX *c = EVP_MD_CTX_new(); EVP_DigestInit_ex(c, EVP_sha256(), NULL); return c; }
static void h1(EVP_MD_CTX *c, const void *p, size_t n) { EVP_DigestUpdate(c, p, n); }
static void h2(EVP_MD_CTX *c, B *out) { EVP_DigestFinal_ex(c, out, NULL); EVP_MD_CTX_free(c); }
static void sha(B *out, const void *a, size_t na, const void *b, size_t nb)
{
    EVP_MD_CTX *c = h0(); h1(c, a, na); h1(c, b, nb); h2(c, out);
}
static uint32_t get32(const B *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void put32(B *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static int isdir(const char *p) { struct stat st; return p && !stat(p, &st) && S_ISDIR(st.st_mode); }

static W rd(const char *p, B **b, size_t *n, size_t room)   /* a whole file, with room bytes more */
{
    FILE *f = p ? fopen(p, "rb") : NULL; long l;
    if (!f) return E_OPEN_IN_FILE;
    if (fseek(f, 0, SEEK_END) || (l = ftell(f)) < 0 || fseek(f, 0, SEEK_SET)) { fclose(f); return E_READ_FILE; }
    if (!(*b = malloc(l + room + 1))) { fclose(f); return E_NO_MEM; }
    *n = fread(*b, 1, l, f); fclose(f);
    if (*n != (size_t)l) { free(*b); return E_READ_FILE; }
    return 0;
}
static W wr(const char *p, const B *b, size_t n)
{
    FILE *f = p ? fopen(p, "wb") : NULL; int ok;
    if (!f) return E_OPEN_OUT_FILE;
    ok = fwrite(b, 1, n, f) == n;
    return !fclose(f) && ok ? 0 : E_WRITE_FILE;
}

/* Secret keys: the key of a kind in a folder (the one of that id, if an id is given) */
static int keyfile(const struct dirent *e)
{
    size_t n = strlen(e->d_name); return (n == 14 || n == 16) && !strcmp(e->d_name + n - 4, ".key");
}
static W load(const char *dir, char kind, const char *id, key *k, W nodir)
{
    struct dirent **e; int n = dir ? scandir(dir, &e, keyfile, alphasort) : -1, found = 0; char p[4200]; FILE *f;
    if (n < 0) return nodir;
    for (int i = 0; i < n; i++) {
        size_t l = strlen(e[i]->d_name) - 4;
        if (!found && l == (kind == 'E' ? 10u : 12u) && (!id || !*id || (strlen(id) == l && !strncmp(id, e[i]->d_name, l)))) {
            snprintf(p, sizeof p, "%s/%s", dir, e[i]->d_name);
            if ((f = fopen(p, "rb"))) { found = fread(k->sec, 1, 32, f) == 32; fclose(f); }
            memset(k->id, 0, sizeof k->id); memcpy(k->id, e[i]->d_name, l);
        }
        free(e[i]);
    }
    free(e);
    if (!found) return E_KEY_NOT_FOUND;
    sha(k->pub, k->sec, 32, "", 0);
    return 0;
}
static W own(char kind, key **k)   /* the session's key of a kind */
{
    int s = kind == 'S';
    if (kind != 'E' && kind != 'S') return E_PARAM;
    *k = &ses[s].k;
    return ses[s].on ? 0 : E_INIT;
}
static W ownid(char kind, const char *id, key **k)   /* the same, when the id given (if any) is its id */
{
    W e = own(kind, k);
    return e ? e : id && *id && strcmp(id, (*k)->id) ? E_KEY_NOT_FOUND : 0;
}

/* Public keys and the directory */
static int pk_ok(const B *b)
{
    return b && (b[13] == 'E' || b[13] == 'S') && strnlen((const char *)b, 13) == (b[13] == 'E' ? 10u : 12u)
        && !strchr((const char *)b, '/');
}
static W pubkey(const char *base, const char *id, B *b)
{
    char p[4200]; FILE *f; size_t n;
    if (!isdir(base)) return ERR_FIND_SPR;
    if (!id || !*id || strlen(id) > 12 || strchr(id, '/')) return ERR_NO_KEY;
    snprintf(p, sizeof p, "%s/%s.pub", base, id);
    if (!(f = fopen(p, "rb"))) return ERR_NO_KEY;
    n = fread(b, 1, PK, f); fclose(f);
    return n == PK && pk_ok(b) && !strcmp((const char *)b, id) ? 0 : ERR_KEY_HEAD;
}
static int pubfile(const struct dirent *e)
{
    size_t n = strlen(e->d_name);
    return n > 4 && !strcmp(e->d_name + n - 4, ".pub") && !strncmp(e->d_name, prefix, strlen(prefix));
}
static W spr(const char *base, const char *ser, const key *k, B *out, B **blocks, int *cnt)
{   /* the directory of a series: its public keys in *blocks, the signer k's imito of it in out */
    struct dirent **e; int n; char p[4200]; FILE *f; EVP_MD_CTX *c;
    prefix = ser ? ser : "";
    if (!isdir(base) || (n = scandir(base, &e, pubfile, alphasort)) < 0) return ERR_FIND_SPR;
    *blocks = calloc(n + 1, PK); c = h0(); h1(c, "spr", 3); h1(c, k->sec, 32);
    for (int i = 0; i < n; i++) {
        snprintf(p, sizeof p, "%s/%s", base, e[i]->d_name);
        if (*blocks && (f = fopen(p, "rb"))) {
            h1(c, e[i]->d_name, strlen(e[i]->d_name)); h1(c, *blocks + PK * i, fread(*blocks + PK * i, 1, PK, f)); fclose(f);
        }
        free(e[i]);
    }
    free(e); h2(c, out); *cnt = n;
    return *blocks ? 0 : E_NO_MEM;
}
static W sign_spr(const char *base, const char *ser, const key *k)
{
    B imm[13 + 32], *bl; int n; char p[4200]; W e = spr(base, ser, k, imm + 13, &bl, &n);
    if (e) return e;
    free(bl); memcpy(imm, k->id, 13); snprintf(p, sizeof p, "%s/%s.imm", base, ser ? ser : "");
    return wr(p, imm, sizeof imm) ? ERR_WRITE_SPR : 0;
}
static W list(const B *bl, int n, char kind, void **out, uint16_t *num)
{
    spr_list *l = calloc(n + 1, sizeof *l); int m = 0;
    if (!l) return E_NO_MEM;
    for (const B *b = bl; b < bl + PK * n; b += PK)
        if (pk_ok(b) && b[13] == kind) { memcpy(l[m].key_id, b, 13); l[m].key_type = b[13]; l[m++].key_status = b[14]; }
    if (!m) { free(l); return ERR_SPR_EMPTY; }
    *out = l; *num = m;
    return 0;
}

/* Sessions */
static W init(int s, char kind, const char *secret, const char *base)
{
    key k; W e = load(secret, kind, NULL, &k, E_KEY_NOT_FOUND);
    if (e) return e;
    if (!isdir(base)) return ERR_FIND_SPR;
    ses[s].on = 1; ses[s].k = k;
    snprintf(ses[s].dir, sizeof ses[s].dir, "%s", secret); snprintf(ses[s].base, sizeof ses[s].base, "%s", base);
    return 0;
}
static W done(int s)
{
    if (!ses[s].on) return E_INIT;
    memset(&ses[s], 0, sizeof ses[s]);
    return 0;
}
API W CryptoInit(const char *secret, const char *base) { return init(0, 'E', secret, base); }
API W SignInit(const char *secret, const char *base) { return init(1, 'S', secret, base); }
API W CryptoDone(void) { return done(0); }
API W SignDone(void) { return done(1); }
API W FreeMemory(void *p) { free(p); return 0; }
API W Rndm(B *buf, int32_t n) { return n < 0 ? E_PARAM : n && RAND_bytes(buf, n) != 1 ? E_DRIVER : 0; }

/* Key ids, devices, driver slots */
API W GetCurrID(char *id, char kind)
{
    key *k; W e = own(kind, &k);
    if (!e) strcpy(id, k->id);
    return e;
}
API W GetFlopID(char *id, char kind)   /* the key now on the session's key disk */
{
    key *k, f; W e = own(kind, &k);
    if (!e && !(e = load(ses[kind == 'S'].dir, kind, NULL, &f, ERR_FLOP))) strcpy(id, f.id);
    return e;
}
API W GetKeyID(const char *dev, char *id, char kind)
{
    key f; W e = kind != 'E' && kind != 'S' ? E_PARAM : load(dev, kind, NULL, &f, E_DEVICE);
    if (!e) strcpy(id, f.id);
    return e;
}
API W InitKey(const char *dev, const char *id)   /* loads the key set of a device into a free slot */
{
    key e, s; int at = -1;
    W re = load(dev, 'E', NULL, &e, E_DEVICE), rs = load(dev, 'S', NULL, &s, E_DEVICE);
    if (re == E_DEVICE) return E_DEVICE;
    if (re && rs) return E_KEY_NOT_FOUND;
    if (re) e.id[0] = 0;
    if (rs) s.id[0] = 0;
    if (id && *id && strcmp(id, e.id) && strcmp(id, s.id)) return E_KEY_NOT_FOUND;
    for (int i = SLOTS - 1; i >= 0; i--)
        if (!slot[i].on) at = i;
        else if (!strcmp(slot[i].num, e.id) && !strcmp(slot[i].nump, s.id)) return E_REDEFINE;
    if (at < 0) return E_NO_FREE_SLOTS;
    slot[at].on = 1; strcpy(slot[at].num, e.id); strcpy(slot[at].nump, s.id);
    return 0;
}
API W GetDrvInfo(keys_info *info, uint32_t *n)   /* the loaded slots, at most 16 */
{
    uint32_t m = 0;
    for (int i = 0; i < SLOTS; i++)
        if (slot[i].on) {
            memset(&info[m], 0, sizeof *info);
            strcpy(info[m].num, slot[i].num); strcpy(info[m].nump, slot[i].nump);
            info[m].keys_status = 1; info[m].version_high = 1; info[m++].slot = i;
        }
    *n = m;
    return 0;
}
API W ResetKeyEx(const char *id, int flag)
{
    for (int i = 0; id && *id && i < SLOTS; i++)
        if (slot[i].on && (!strcmp(slot[i].num, id) || !strcmp(slot[i].nump, id))) { slot[i].on = 0; return 0; }
    return E_KEY_NOT_FOUND;
}
API W verba_key_set(const char *media, void *zero, int *flags, const char *path_hd, const char *encr_id)
{   /* copies the key set of the E key encr_id (its E and S keys) from media to the folder path_hd */
    struct dirent **e; key k; int n; char p[4200]; B *b; size_t l; W r = load(media, 'E', encr_id, &k, E_DEVICE);
    if (r) return r;
    if (!path_hd || (mkdir(path_hd, 0700) && errno != EEXIST)) return ERR_CRE_DIR;
    if ((n = scandir(media, &e, keyfile, alphasort)) < 0) return E_DEVICE;
    for (int i = 0; i < n; i++) {
        if (!r && !strncmp(e[i]->d_name, k.id, 10)) {
            snprintf(p, sizeof p, "%s/%s", media, e[i]->d_name);
            if (!(r = rd(p, &b, &l, 0))) {
                snprintf(p, sizeof p, "%s/%s", path_hd, e[i]->d_name); r = wr(p, b, l); free(b);
            }
        }
        free(e[i]);
    }
    free(e);
    return r;
}

/* Directory */
API W ExtractKey(const char *base, const char *id, B *out) { return pubkey(base, id, out); }
API W AddOpenKey(const char *base, const B *open_key, const char *my_id, char kind)
{
    key *k; char p[4200], ser[7] = ""; W e = ownid(kind, my_id, &k);
    if (e) return e;
    if (!isdir(base)) return ERR_FIND_SPR;
    if (!pk_ok(open_key)) return ERR_KEY_HEAD;
    snprintf(p, sizeof p, "%s/%s.pub", base, (const char *)open_key);
    if (wr(p, open_key, PK)) return ERR_WRITE_SPR;
    memcpy(ser, open_key, 6);
    return sign_spr(base, ser, k);
}
API W SignSpr(const char *base, const char *ser, const char *my_id, char kind)
{
    key *k; W e = ownid(kind, my_id, &k);
    return e ? e : sign_spr(base, ser, k);
}
API W SprList(const char *base, const char *ser, void **out, uint16_t *num, char kind)
{
    static const key none; B imm[32], *bl; int n; W e = spr(base, ser, &none, imm, &bl, &n);
    if (!e) { e = list(bl, n, kind, out, num); free(bl); }
    return e;
}
API W CheckSpr(const char *base, const char *ser, void **out, uint16_t *num, const char *my_id, char kind)
{
    key *k; B imm[13 + 32], h[32], *bl = NULL; int n; char p[4200]; FILE *f; W e = ownid(kind, my_id, &k);
    if (e || (e = spr(base, ser, k, h, &bl, &n))) { free(bl); return e; }
    snprintf(p, sizeof p, "%s/%s.imm", base, ser ? ser : "");
    if (!(f = fopen(p, "rb"))) e = ERR_NO_IMM;
    else { e = fread(imm, 1, sizeof imm, f) != sizeof imm || strncmp((char *)imm, k->id, 13) || memcmp(imm + 13, h, 32) ? ERR_IMM : 0; fclose(f); }
    if (!e) e = list(bl, n, kind, out, num);
    free(bl);
    return e;
}

/* Encryption */
static void ctr(const B *k, const B *iv, B *buf, size_t n)
{
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new(); int l;
    EVP_EncryptInit_ex(c, EVP_aes_256_ctr(), NULL, k, iv);
    for (size_t o = 0; o < n; o += 1 << 30) EVP_EncryptUpdate(c, buf + o, &l, buf + o, n - o < 1u << 30 ? (int)(n - o) : 1 << 30);
    EVP_CIPHER_CTX_free(c);
}
static void kek(B *out, const B *pub, const B *head, const B *spub)   /* a recipient's key for the content key */
{
    EVP_MD_CTX *c = h0(); h1(c, pub, 32); h1(c, head + 17, 16); h1(c, spub, 32); h2(c, out);
}
static W encrypt(const B *in, size_t n, B *out, const char *from, B **keys, unsigned cnt)
{
    key *k; B ck[32], h[32], *r; W e = ownid('E', from, &k);
    if (e) return e;
    if (!cnt || !keys) return E_PARAM;
    for (unsigned i = 0; i < cnt; i++) if (!pk_ok(keys[i])) return ERR_KEY_HEAD;
    if (RAND_bytes(ck, 32) != 1 || RAND_bytes(out + 17, 16) != 1) return E_DRIVER;
    memcpy(out, "VbCR", 4); memset(out + 4, 0, 11); memcpy(out + 4, k->id, 10); out[15] = cnt; out[16] = cnt >> 8;
    sha(h, ck, 32, in, n); memcpy(out + 33, h, 4);
    for (unsigned i = 0; i < cnt; i++) {
        r = out + HEAD + REC * i; memcpy(r, keys[i], 12); kek(h, keys[i] + 15, out, k->pub);
        for (int j = 0; j < 32; j++) r[12 + j] = ck[j] ^ h[j];
        sha(h, ck, 32, "", 0); memcpy(r + 44, h, 4);
    }
    r = out + HEAD + REC * cnt; memcpy(r, in, n); ctr(ck, out + 17, r, n);
    return 0;
}
static W header(const B *b, size_t n, unsigned *cnt, W notenc)
{
    if (n < HEAD || memcmp(b, "VbCR", 4) || !(*cnt = b[15] | b[16] << 8)) return notenc;
    return n < HEAD + REC * (size_t)*cnt ? E_MEM_LENGTH : 0;
}
static W decrypt(B *b, size_t *n, const char *abonent, const B *spk, W notenc)   /* in place; spk: the sender's key */
{
    key *k; unsigned cnt; B ck[32], h[32], *r = NULL, *t; size_t hd; W e = own('E', &k);
    if (e || (e = header(b, *n, &cnt, notenc))) return e;
    if (!pk_ok(spk)) return E_PARAM;
    if (!abonent || !*abonent) abonent = k->id;
    for (unsigned i = 0; i < cnt && !r; i++) if (SAME(b + HEAD + REC * i, 12, abonent)) r = b + HEAD + REC * i;
    if (!r) return E_KEY_NOT_FOUND;
    kek(h, k->pub, b, spk + 15);
    for (int j = 0; j < 32; j++) ck[j] = r[12 + j] ^ h[j];
    sha(h, ck, 32, "", 0);
    if (memcmp(h, r + 44, 4)) return E_KEY_NOT_FOUND;
    hd = HEAD + REC * cnt;
    if (!(t = malloc(*n - hd + 1))) return E_NO_MEM;
    memcpy(t, b + hd, *n - hd); ctr(ck, b + 17, t, *n - hd); sha(h, ck, 32, t, *n - hd);
    if (!memcmp(h, b + 33, 4)) { memcpy(b, t, *n - hd); *n -= hd; } else e = E_IMMITO;
    free(t);
    return e;
}
static W sender(const B *b, size_t n, char *id, W notenc)
{
    unsigned cnt; W e = header(b, n, &cnt, notenc);
    if (!e) { memcpy(id, b + 4, 10); id[10] = 0; }
    return e;
}
static W recipients(const B *b, size_t n, uint16_t *cnt, void **out, char *ser, W notenc)
{
    unsigned c; uint16_t *l; char num[5] = ""; W e = header(b, n, &c, notenc);
    if (e) return e;
    if (!(l = calloc(c, sizeof *l))) return E_NO_MEM;
    for (unsigned i = 0; i < c; i++) { memcpy(num, b + HEAD + REC * i + 6, 4); l[i] = strtoul(num, NULL, 10); }
    memcpy(ser, b + HEAD, 6); ser[6] = 0; *cnt = c; *out = l;
    return 0;
}
API W EnCryptMemEx(const B *in, uint32_t *leng, B *out, const char *from, B **keys, uint16_t cnt, int32_t flags)
{
    W e = encrypt(in, *leng, out, from, keys, cnt);
    if (!e) *leng += HEAD + REC * cnt;
    return e;
}
API W EnCryptFileEx(const char *in, const char *out, const char *from, B **keys, uint16_t cnt, int32_t flags)
{
    B *b, *o; size_t n; W e = rd(in, &b, &n, 0);
    if (e) return e;
    if (!(o = malloc(n + HEAD + REC * cnt))) e = E_NO_MEM;
    else if (!(e = encrypt(b, n, o, from, keys, cnt))) e = wr(out, o, n + HEAD + REC * cnt);
    free(b); free(o);
    return e;
}
API W DeCryptMemEx(B *buf, uint32_t *leng, const char *abonent, const B *pub_key)   /* pub_key: the sender's */
{
    size_t n = *leng; W e = decrypt(buf, &n, abonent, pub_key, E_MEM_NOT_ENCRYPTED);
    if (!e) *leng = n;
    return e;
}
API W DeCryptFileEx(const char *in, const char *out, const char *abonent, const B *pub_key)
{
    B *b; size_t n; W e = rd(in, &b, &n, 0);
    if (e) return e;
    if (!(e = decrypt(b, &n, abonent, pub_key, E_FILE_NOT_ENCRYPTED))) e = wr(out, b, n);
    free(b);
    return e;
}
API W GetMemSenderID(const B *b, uint32_t n, char *id) { return sender(b, n, id, E_MEM_NOT_ENCRYPTED); }
API W GetFileSenderID(const char *path, char *id)
{
    B *b; size_t n; W e = rd(path, &b, &n, 0);
    if (!e) { e = sender(b, n, id, E_FILE_NOT_ENCRYPTED); free(b); }
    return e;
}
API W GetCryptKeysM(const B *b, uint32_t n, uint16_t *cnt, void **out, char *ser)
{
    return recipients(b, n, cnt, out, ser, E_MEM_NOT_ENCRYPTED);
}
API W GetCryptKeysF(const char *path, uint16_t *cnt, void **out, char *ser)
{
    B *b; size_t n; W e = rd(path, &b, &n, 0);
    if (!e) { e = recipients(b, n, cnt, out, ser, E_FILE_NOT_ENCRYPTED); free(b); }
    return e;
}

/* Signatures */
static int signs(const B *b, size_t n, size_t *dl)   /* how many signatures b has, and its data length */
{
    if (n < SIG + TAIL || memcmp(b + n - TAIL, "VbSIGN", 6) || !b[n - 5]) return 0;
    *dl = get32(b + n - 4);
    return *dl + SIG * (size_t)b[n - 5] + TAIL == n ? b[n - 5] : 0;
}
static int separate(const B *s, size_t n) { return n == SIG + TAIL && !memcmp(s + SIG, "VbSIGN", 6) && s[SIG + 6] == 1; }
static void digest(B *out, const B *pub, const B *rec, const B *data, size_t n)
{
    EVP_MD_CTX *c = h0(); h1(c, pub, 32); h1(c, rec, 17); h1(c, data, n); h2(c, out);
}
static W sign(const B *data, size_t n, B *rec, char *name)   /* a signature, and the signer's id in name */
{
    key *k; W e = ownid('S', name, &k);
    if (e) return e;
    memset(rec, 0, SIG); memcpy(rec, k->id, 13); put32(rec + 13, (uint32_t)time(NULL)); digest(rec + 17, k->pub, rec, data, n);
    if (name) strcpy(name, k->id);
    return 0;
}
static W sign_in(B *b, size_t *n, char *name)   /* signs in place: b has room for SIG + TAIL bytes more */
{
    key *k; size_t dl, at = *n; int c = signs(b, *n, &dl); B tail[TAIL]; W e = own('S', &k);
    if (e || c == 255) return e ? e : E_PARAM;
    if (c) { memcpy(tail, b + at - TAIL, TAIL); at -= TAIL; }
    else { dl = at; memcpy(tail, "VbSIGN", 6); put32(tail + 7, dl); }
    if ((e = sign(b, dl, b + at, name))) return e;
    tail[6] = c + 1; memcpy(b + at + SIG, tail, TAIL); *n = at + SIG + TAIL;
    return 0;
}
static W sign_separate(const B *data, size_t n, B *s, char *name)
{
    W e = sign(data, n, s, name);
    if (!e) { memcpy(s + SIG, "VbSIGN", 6); s[SIG + 6] = 1; put32(s + SIG + 7, n); }
    return e;
}
static W check(const B *data, size_t dl, const B *recs, int c, B **keys, unsigned nk, int given, B *count, void **out)
{   /* a status for each of c signatures: the signer's public key from the keys given or the directory */
    key *k; check_status *st; B pk[PK], h[32]; const B *r, *p; W e = own('S', &k);
    if (e) return e;
    if (!(st = calloc(c, sizeof *st))) return E_NO_MEM;
    for (int i = 0; i < c; i++) {
        r = recs + SIG * i; p = NULL;
        memcpy(st[i].name, r, 12); st[i].position = i + 1; st[i].date = get32(r + 13);
        for (unsigned j = 0; given && j < nk && !p; j++) if (pk_ok(keys[j]) && !memcmp(keys[j], r, 13)) p = keys[j];
        if (!given && !pubkey(ses[1].base, st[i].name, pk)) p = pk;
        if (!p) { st[i].status = 2; continue; }
        memcpy(st[i].alias, p + 47, 120); digest(h, p + 15, r, data, dl);
        st[i].status = memcmp(h, r + 17, 32) != 0;
    }
    *count = c; *out = st;
    return 0;
}
static W info(const B *b, size_t n, void **out, uint32_t *q, W notsigned)
{
    size_t dl; int c = signs(b, n, &dl); sign_info *s;
    if (!c) return notsigned;
    if (!(s = calloc(c, sizeof *s))) return E_NO_MEM;
    for (int i = 0; i < c; i++) { memcpy(s[i].nump, b + dl + SIG * i, 12); memcpy(s[i].reg_num, b + dl + SIG * i, 6); }
    *out = s; *q = c;
    return 0;
}
static W check_file(const char *path, B **keys, unsigned nk, int given, B *count, void **out)
{
    B *b; size_t n, dl; int c; W e = rd(path, &b, &n, 0);
    if (e) return e;
    e = (c = signs(b, n, &dl)) ? check(b, dl, b + dl, c, keys, nk, given, count, out) : E_FILE_NOT_SIGNED;
    free(b);
    return e;
}
API W SignMemEx(B *b, uint32_t *leng, char *name)
{
    size_t n = *leng; W e = sign_in(b, &n, name);
    if (!e) *leng = n;
    return e;
}
API W check_mem_sign(const B *b, uint32_t n, B *count, void **out)
{
    size_t dl; int c = signs(b, n, &dl);
    return c ? check(b, dl, b + dl, c, NULL, 0, 0, count, out) : E_MEM_NOT_SIGNED;
}
API W GetMemSignInfo(const B *b, uint32_t n, void **out, uint32_t *q) { return info(b, n, out, q, E_MEM_NOT_SIGNED); }
API W Del_Mem_Sign(B *b, uint32_t *leng, short count)   /* removes the last count signatures, all if count < 0 */
{
    size_t dl; int c = signs(b, *leng, &dl); B *t;
    if (!c) return E_MEM_NOT_SIGNED;
    if (count < 0 || count >= c) { *leng = dl; return 0; }
    t = b + dl + SIG * (c - count); memmove(t, b + *leng - TAIL, TAIL); t[6] = c - count; *leng = t + TAIL - b;
    return 0;
}
API W SignMemSeparateEx(const B *b, uint32_t n, uint32_t *sign_leng, const char *name, B *s)
{
    W e = sign_separate(b, n, s, NULL);
    if (!e) *sign_leng = SIG + TAIL;
    return e;
}
API W CheckMemSeparate(const B *b, uint32_t n, uint32_t sign_leng, B *count, void **out, const B *s)
{
    return separate(s, sign_leng) ? check(b, n, s, 1, NULL, 0, 0, count, out) : E_MEM_NOT_SIGNED;
}
API W SignFile(const char *src, const char *dst, char *name)
{
    B *b; size_t n; W e = rd(src, &b, &n, SIG + TAIL);
    if (e) return e;
    if (!(e = sign_in(b, &n, name))) e = wr(dst, b, n);
    free(b);
    return e;
}
API W check_file_sign(const char *path, B *count, void **out) { return check_file(path, NULL, 0, 0, count, out); }
API W check_file_sign_ex(const char *path, B **keys, uint32_t nk, B *count, void **out)
{
    return check_file(path, keys, nk, 1, count, out);
}
API W GetFileSignInfo(const char *path, void **out, uint32_t *q)
{
    B *b; size_t n; W e = rd(path, &b, &n, 0);
    if (!e) { e = info(b, n, out, q, E_FILE_NOT_SIGNED); free(b); }
    return e;
}
API W SignFileSeparate(const char *src, char *name, const char *sign_file)
{
    B *b, s[SIG + TAIL]; size_t n; W e = rd(src, &b, &n, 0);
    if (e) return e;
    if (!(e = sign_separate(b, n, s, name))) e = wr(sign_file, s, sizeof s);
    free(b);
    return e;
}
API W CheckFileSeparate(const char *src, B *count, void **out, const char *sign_file)
{
    B *b, *s; size_t n, sn; W e = rd(src, &b, &n, 0);
    if (e) return e;
    if (!(e = rd(sign_file, &s, &sn, 0))) {
        e = separate(s, sn) ? check(b, n, s, 1, NULL, 0, 0, count, out) : E_FILE_NOT_SIGNED; free(s);
    }
    free(b);
    return e;
}

/* Imito */
static uint32_t imito(const B *k, const B *data, size_t n) { B h[32]; sha(h, k, 32, data, n); return get32(h); }
static W pair(uint16_t from, uint16_t to, const char *ser, B *out)   /* the key of two abonents of a series */
{
    key *k; char id[2][24]; B pub[2][32], pk[PK]; uint16_t num[2] = { from < to ? from : to, from < to ? to : from };
    W e = own('E', &k);
    if (e) return e;
    if (!ser) return E_PARAM;
    for (int i = 0; i < 2; i++) snprintf(id[i], sizeof id[i], "%.12s%04u", ser, num[i]);
    if (strcmp(id[0], k->id) && strcmp(id[1], k->id)) return E_KEY_NOT_FOUND;
    for (int i = 0; i < 2; i++)
        if (!strcmp(id[i], k->id)) memcpy(pub[i], k->pub, 32);
        else if ((e = pubkey(ses[0].base, id[i], pk))) return e;
        else memcpy(pub[i], pk + 15, 32);
    sha(out, pub[0], 32, pub[1], 32);
    return 0;
}
static W imito_file(const char *path, const B *k, uint32_t *out)
{
    B *b; size_t n; W e = rd(path, &b, &n, 0);
    if (!e) { *out = imito(k, b, n); free(b); }
    return e;
}
API W ImitoFile(const char *path, uint16_t from, uint16_t to, uint32_t *out, const char *ser)
{
    B k[32]; W e = pair(from, to, ser, k);
    return e ? e : imito_file(path, k, out);
}
API W ImitoMem(const B *b, int n, uint16_t from, uint16_t to, uint32_t *out, const char *ser)
{
    B k[32]; W e = n < 0 ? E_MEM_LENGTH : pair(from, to, ser, k);
    if (!e) *out = imito(k, b, n);
    return e;
}
API W ImitoFileOnGK(const char *path, const char *my_id, uint32_t *out)
{
    key *k; B gk[32]; W e = ownid('E', my_id, &k);
    if (e) return e;
    sha(gk, "GK", 2, k->sec, 32);
    return imito_file(path, gk, out);
}
API W ImitoFileOnPassword(const char *path, const B *k, uint32_t *out) { return k ? imito_file(path, k, out) : E_PARAM; }
API W ImitoMemOnPassword(const B *b, int n, const B *k, uint32_t *out)
{
    if (!k) return E_PARAM;
    if (n < 0) return E_MEM_LENGTH;
    *out = imito(k, b, n);
    return 0;
}
