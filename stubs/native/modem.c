/* STAND-IN: the shared part of the small own M-FSK modem that replaces the native hcc_ft8 /
 * hcc_q65 decoders of Ham Command Center (not in this repository). Own message packing into
 * 77 bits, a CRC-24, a repetition code over the data symbols, continuous-phase FSK synthesis,
 * and a decoder that searches sync over time and frequency and checks the CRC. */
#include "modem.h"
#include <complex.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* ---- geometry ------------------------------------------------------------------------ */

static void geom_base(geom_t *g, int nsym, int nsps, int ntones, int bits, int pad, int spread, int lead, int tone0)
{
    g->nsym = nsym; g->nsps = nsps; g->ntones = ntones; g->bits = bits;
    g->pad = pad; g->step = pad * spread; g->lead = lead; g->tone0 = tone0;
    memset(g->sync, -1, sizeof g->sync);
}

void geom_ft8(geom_t *g)
{
    static const signed char costas[7] = {3, 1, 4, 0, 6, 5, 2};
    geom_base(g, 79, 1920, 8, 3, 4, 1, 0, 0);
    for (int b = 0; b < 3; b++)
        for (int i = 0; i < 7; i++) g->sync[b * 36 + i] = costas[i];
}

void geom_ft4(geom_t *g)
{
    static const signed char blocks[4][4] = {{0, 1, 3, 2}, {1, 0, 2, 3}, {2, 3, 1, 0}, {3, 2, 0, 1}};
    static const int at[4] = {1, 34, 67, 100};
    geom_base(g, 105, 576, 4, 2, 4, 1, 0, 0);
    g->sync[0] = g->sync[104] = 0;   /* ramp symbols */
    for (int b = 0; b < 4; b++)
        for (int i = 0; i < 4; i++) g->sync[at[b] + i] = blocks[b][i];
}

int geom_q65(geom_t *g, int period, int letter)
{
    static const int at[22] = {0, 3, 7, 8, 12, 17, 19, 24, 27, 31, 36, 38, 43, 47, 50, 55, 58, 64, 67, 73, 78, 84};
    int nsps = period == 15 ? 1800 : period == 30 ? 3600 : period == 60 ? 7200
             : period == 120 ? 16000 : period == 300 ? 41472 : 0;
    if (letter >= 'a') letter -= 32;
    if (nsps == 0 || letter < 'A' || letter > 'E') return -1;
    geom_base(g, 85, nsps, 65, 6, 2, 1 << (letter - 'A'), 12000, 1);
    for (int i = 0; i < 22; i++) g->sync[at[i]] = 0;
    return 0;
}

/* ---- message packing ------------------------------------------------------------------ */

#define CALLS 262177560u          /* 37*36*10*27*27*27 plain calls */
#define TAGS 1874161u             /* 37^4 CQ tags */
static const char FREE[] = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ+-./?";

static int idx37(char c) { return c == ' ' ? 0 : c >= '0' && c <= '9' ? 1 + c - '0' : c >= 'A' && c <= 'Z' ? 11 + c - 'A' : -1; }
static char chr37(int i) { return i == 0 ? ' ' : i <= 10 ? (char)('0' + i - 1) : (char)('A' + i - 11); }

/* A plain call (digit at the third place once a one-letter prefix is padded) in 28 bits. */
static int pack_call(const char *c, uint32_t *v)
{
    char s[7] = "      ";
    int n = (int)strlen(c);
    if (n >= 3 && n <= 6 && c[2] >= '0' && c[2] <= '9') memcpy(s, c, n);
    else if (n >= 2 && n <= 5 && c[1] >= '0' && c[1] <= '9') memcpy(s + 1, c, n);
    else return -1;
    int i0 = idx37(s[0]), i1 = idx37(s[1]) - 1;
    if (i0 < 0 || i1 < 0 || s[2] < '0' || s[2] > '9') return -1;
    uint32_t x = (uint32_t)(i0 * 36 + i1) * 10 + (uint32_t)(s[2] - '0');
    int ended = 0;
    for (int i = 3; i < 6; i++) {
        int l = s[i] == ' ' ? 0 : s[i] >= 'A' && s[i] <= 'Z' ? s[i] - 'A' + 1 : -1;
        if (l < 0 || (l > 0 && ended) || (i == 3 && l == 0)) return -1;
        if (l == 0) ended = 1;
        x = x * 27 + (uint32_t)l;
    }
    *v = x;
    return 0;
}

static int pack_word(const char *w, uint32_t *v)
{
    if (!strcmp(w, "DE")) { *v = CALLS; return 0; }
    if (!strcmp(w, "QRZ")) { *v = CALLS + 1; return 0; }
    if (!strcmp(w, "CQ")) { *v = CALLS + 2; return 0; }
    return pack_call(w, v);
}

static int unpack_word(uint32_t v, char *out)
{
    if (v >= CALLS) {
        if (v == CALLS) strcpy(out, "DE");
        else if (v == CALLS + 1) strcpy(out, "QRZ");
        else if (v == CALLS + 2) strcpy(out, "CQ");
        else if (v - CALLS - 3 < TAGS) {
            uint32_t t = v - CALLS - 3;
            char tag[5];
            int n = 0;
            for (int i = 0; i < 4; i++, t /= 37) tag[i] = chr37((int)(t % 37));
            while (n < 4 && tag[n] != ' ') n++;
            for (int i = n; i < 4; i++) if (tag[i] != ' ') return -1;
            if (n == 0) return -1;
            tag[n] = 0;
            sprintf(out, "CQ %s", tag);
        } else return -1;
        return 0;
    }
    char s[7];
    int l[3];
    for (int i = 2; i >= 0; i--, v /= 27) l[i] = (int)(v % 27);
    s[2] = (char)('0' + v % 10); v /= 10;
    s[1] = chr37((int)(v % 36) + 1); v /= 36;
    s[0] = chr37((int)v);
    if (l[0] == 0 || (l[1] == 0 && l[2] != 0)) return -1;
    for (int i = 0; i < 3; i++) s[3 + i] = l[i] ? (char)('A' + l[i] - 1) : ' ';
    s[6] = 0;
    char *p = s;
    while (*p == ' ') p++;
    int n = (int)strlen(p);
    while (n > 0 && p[n - 1] == ' ') p[--n] = 0;
    strcpy(out, p);
    return 0;
}

/* 15 bits after the calls: 0 none, grid, report, R-report, RRR, RR73, 73. */
static int pack_extra(const char *w, uint32_t *v)
{
    int r;
    char sign;
    if (!strcmp(w, "RRR")) { *v = 32601; return 0; }
    if (!strcmp(w, "RR73")) { *v = 32602; return 0; }
    if (!strcmp(w, "73")) { *v = 32603; return 0; }
    if (strlen(w) == 4 && w[0] >= 'A' && w[0] <= 'R' && w[1] >= 'A' && w[1] <= 'R'
        && w[2] >= '0' && w[2] <= '9' && w[3] >= '0' && w[3] <= '9') {
        *v = 1 + (uint32_t)(((w[0] - 'A') * 18 + (w[1] - 'A')) * 100 + (w[2] - '0') * 10 + (w[3] - '0'));
        return 0;
    }
    int base = w[0] == 'R' ? 32501 : 32401;
    const char *n = w[0] == 'R' ? w + 1 : w;
    if (strlen(n) == 3 && sscanf(n, "%c%d", &sign, &r) == 2 && (sign == '+' || sign == '-')
        && n[1] >= '0' && n[1] <= '9' && n[2] >= '0' && n[2] <= '9') {
        if (sign == '-') r = -r;
        if (r < -50 || r > 49) return -1;
        *v = (uint32_t)(base + r + 50);
        return 0;
    }
    return -1;
}

static int unpack_extra(uint32_t v, char *out)
{
    if (v == 0) { out[0] = 0; return 0; }
    if (v <= 32400) {
        uint32_t g = v - 1;
        sprintf(out, "%c%c%u%u", 'A' + (int)(g / 100 / 18), 'A' + (int)(g / 100 % 18), g / 10 % 10, g % 10);
        return 0;
    }
    if (v <= 32500) { sprintf(out, "%+03d", (int)v - 32401 - 50); return 0; }
    if (v <= 32600) { sprintf(out, "R%+03d", (int)v - 32501 - 50); return 0; }
    if (v == 32601) { strcpy(out, "RRR"); return 0; }
    if (v == 32602) { strcpy(out, "RR73"); return 0; }
    if (v == 32603) { strcpy(out, "73"); return 0; }
    return -1;
}

static void put_bits(uint8_t *p, int at, int n, unsigned __int128 v)
{
    for (int i = n - 1; i >= 0; i--, at++)
        if ((v >> i) & 1) p[at / 8] |= (uint8_t)(0x80 >> (at % 8));
}

static unsigned __int128 get_bits(const uint8_t *p, int at, int n)
{
    unsigned __int128 v = 0;
    for (int i = 0; i < n; i++, at++) v = (v << 1) | ((p[at / 8] >> (7 - at % 8)) & 1);
    return v;
}

static int pack_free(const char *t, uint8_t *p)
{
    int n = (int)strlen(t);
    if (n == 0 || n > 13) return -1;
    unsigned __int128 v = 0;
    for (int i = 0; i < 13; i++) {
        const char *c = i < n ? strchr(FREE, t[i]) : FREE;
        if (!c || !*c) return -1;
        v = v * 42 + (unsigned)(c - FREE);
    }
    memset(p, 0, 10);
    put_bits(p, 0, 3, 2);
    put_bits(p, 3, 71, v);
    return 0;
}

/* Standard messages (CQ/QRZ/DE [tag] or a call, a call, then grid / report / R-report /
 * RRR / RR73 / 73), the Fox compound (CALL RR73; CALL REPORT) and free text up to 13
 * characters; non-zero for anything else. */
int pack77(const char *text, uint8_t p[10])
{
    char buf[64], *tok[5];
    int n = 0;
    if (!text || strlen(text) >= sizeof buf) return -1;
    for (int i = 0; text[i]; i++) buf[i] = (char)((text[i] >= 'a' && text[i] <= 'z') ? text[i] - 32 : text[i]);
    buf[strlen(text)] = 0;
    for (char *s = strtok(buf, " "); s && n < 5; s = strtok(NULL, " ")) tok[n++] = s;
    if (n == 0) return -1;
    uint32_t c1, c2, x = 0;
    int w = 0, ok = -1, type = 1;
    if (n == 4 && !strcmp(tok[1], "RR73;")) {
        ok = pack_call(tok[0], &c1) || pack_call(tok[2], &c2) || pack_extra(tok[3], &x) || x < 32401 || x > 32500 ? -1 : 0;
        type = 3;
    } else if (n >= 2 && n <= 4) {
        if (!strcmp(tok[0], "CQ") && n >= 3 && (n == 4 || pack_call(tok[1], &c1) != 0)) {
            uint32_t t = 0;
            int len = (int)strlen(tok[1]);
            ok = len >= 1 && len <= 4 ? 0 : -1;
            for (int i = 3; i >= 0 && ok == 0; i--) {
                int k = i < len ? idx37(tok[1][i]) : 0;
                if (k <= 0 && i < len) ok = -1;
                t = t * 37 + (uint32_t)(k < 0 ? 0 : k);
            }
            c1 = CALLS + 3 + t;
            w = 2;
        } else {
            ok = pack_word(tok[0], &c1);
            w = 1;
        }
        if (ok == 0) ok = pack_call(tok[w], &c2);
        if (ok == 0 && n > w + 2) ok = -1;
        if (ok == 0 && n == w + 2) ok = pack_extra(tok[w + 1], &x);
    }
    if (ok == 0) {
        memset(p, 0, 10);
        put_bits(p, 0, 3, (unsigned)type);
        put_bits(p, 3, 28, c1);
        put_bits(p, 31, 28, c2);
        put_bits(p, 59, 15, x);
        return 0;
    }
    /* Free text keeps the operator's spacing, trimmed at both ends. */
    const char *s = text;
    while (*s == ' ') s++;
    int len = (int)strlen(s);
    while (len > 0 && s[len - 1] == ' ') len--;
    if (len > 13) return -1;
    char t[14];
    for (int i = 0; i < len; i++) t[i] = (char)((s[i] >= 'a' && s[i] <= 'z') ? s[i] - 32 : s[i]);
    t[len] = 0;
    return pack_free(t, p);
}

int unpack77(const uint8_t p[10], char *text, int cap)
{
    char out[64], a[16], b[16], x[8];
    int type = (int)get_bits(p, 0, 3);
    if (type == 1 || type == 3) {
        if (get_bits(p, 74, 3) != 0) return -1;
        uint32_t c1 = (uint32_t)get_bits(p, 3, 28), c2 = (uint32_t)get_bits(p, 31, 28), e = (uint32_t)get_bits(p, 59, 15);
        if (c2 >= CALLS || unpack_word(c1, a) || unpack_word(c2, b) || unpack_extra(e, x)) return -1;
        if (type == 3 && (c1 >= CALLS || e < 32401 || e > 32500)) return -1;
        if (type == 3) snprintf(out, sizeof out, "%s RR73; %s %s", a, b, x);
        else snprintf(out, sizeof out, "%s %s%s%s", a, b, x[0] ? " " : "", x);
    } else if (type == 2) {
        if (get_bits(p, 74, 3) != 0) return -1;
        unsigned __int128 v = get_bits(p, 3, 71);
        char t[14];
        for (int i = 12; i >= 0; i--, v /= 42) t[i] = FREE[(int)(v % 42)];
        if (v != 0) return -1;
        t[13] = 0;
        int s = 0, e = 13;
        while (s < e && t[s] == ' ') s++;
        while (e > s && t[e - 1] == ' ') e--;
        if (e == s) return -1;
        t[e] = 0;
        strcpy(out, t + s);
    } else return -1;
    if ((int)strlen(out) >= cap) return -1;
    strcpy(text, out);
    return 0;
}

/* ---- channel code: 77 bits + CRC-24, repeated over every data bit -------------------- */

static uint32_t crc24(const uint8_t *p, int n)
{
    uint32_t crc = 0xB704CE;
    for (int i = 0; i < n; i++) {
        crc ^= (uint32_t)p[i] << 16;
        for (int k = 0; k < 8; k++) crc = (crc << 1) ^ ((crc & 0x800000) ? 0x864CFB : 0);
    }
    return crc & 0xFFFFFF;
}

static void info_bits(const uint8_t p[10], uint8_t *bits)
{
    uint32_t crc = crc24(p, 10);
    for (int i = 0; i < 77; i++) bits[i] = (uint8_t)((p[i / 8] >> (7 - i % 8)) & 1);
    for (int i = 0; i < 24; i++) bits[77 + i] = (uint8_t)((crc >> (23 - i)) & 1);
}

static int gray(int v) { return v ^ (v >> 1); }

int encode_tones(const geom_t *g, const uint8_t payload[10], uint8_t *tones)
{
    uint8_t bits[INFO_BITS];
    int k = 0;
    info_bits(payload, bits);
    for (int s = 0; s < g->nsym; s++) {
        if (g->sync[s] >= 0) { tones[s] = (uint8_t)g->sync[s]; continue; }
        int v = 0;
        for (int b = 0; b < g->bits; b++, k++) v = (v << 1) | bits[k % INFO_BITS];
        tones[s] = (uint8_t)(g->tone0 + gray(v));
    }
    return 0;
}

/* Continuous-phase FSK after g->lead samples of silence; returns the samples written. */
int synthesize(const geom_t *g, const uint8_t *tones, float f0, short *pcm, int cap)
{
    int n = g->lead + g->nsym * g->nsps;
    double df = 12000.0 / g->nsps * g->step / g->pad, phase = 0;
    if (cap < n) return -1;
    memset(pcm, 0, sizeof(short) * (size_t)g->lead);
    for (int i = g->lead; i < n; i++) {
        phase += 2 * M_PI * (f0 + tones[(i - g->lead) / g->nsps] * df) / 12000.0;
        if (phase > 2 * M_PI) phase -= 2 * M_PI;
        pcm[i] = (short)lrint(16000.0 * sin(phase));
    }
    return n;
}

/* ---- spectrogram ---------------------------------------------------------------------- */

/* Mixed-radix DFT of length n (any factors) with twiddles w[j] = exp(-2 pi i j / n0). */
static void dft(const double complex *in, double complex *out, int n, int stride,
                const double complex *w, int n0, double complex *tmp)
{
    if (n == 1) { out[0] = in[0]; return; }
    int p = 2;
    while (n % p) p++;
    int m = n / p;
    for (int r = 0; r < p; r++) dft(in + r * stride, out + r * m, m, stride * p, w, n0, tmp);
    int unit = n0 / n;
    for (int k = 0; k < m; k++) {
        for (int q = 0; q < p; q++) {
            double complex acc = 0;
            for (int r = 0; r < p; r++)
                acc += out[r * m + k] * w[(long)unit * r * (k + q * m) % n0];
            tmp[q] = acc;
        }
        for (int q = 0; q < p; q++) out[k + q * m] = tmp[q];
    }
}

int spec_build(spec_t *s, const geom_t *g, const short *pcm, int n, float lo_hz, float hi_hz)
{
    int nsps = g->nsps, nfft = g->pad * nsps, hop = nsps / 4;
    double bin = 12000.0 / nfft;
    memset(s, 0, sizeof *s);
    s->nsps = nsps; s->step = g->step; s->pad = g->pad;
    s->k0 = (int)floor(lo_hz / bin);
    int k1 = (int)ceil(hi_hz / bin) + (g->ntones - 1) * g->step + 1;
    if (k1 > nfft / 2) k1 = nfft / 2;
    s->nb = k1 - s->k0;
    s->rows = n >= nsps ? (n - nsps) / hop + 1 : 0;
    if (s->nb <= 0 || s->rows <= 0) return -1;
    s->count = 1;
    s->p = calloc((size_t)s->rows * s->nb, sizeof(float));
    double complex *w = malloc(sizeof(double complex) * nfft), *in = calloc(nfft, sizeof(double complex)),
                   *out = malloc(sizeof(double complex) * nfft), *tmp = malloc(sizeof(double complex) * nfft);
    for (int j = 0; j < nfft; j++) w[j] = cexp(-2 * M_PI * I * j / nfft);
    for (int r = 0; r < s->rows; r++) {
        for (int j = 0; j < nsps; j++) in[j] = pcm[r * hop + j] / 32768.0;
        dft(in, out, nfft, 1, w, nfft, tmp);
        for (int k = 0; k < s->nb; k++) {
            double complex v = out[s->k0 + k];
            s->p[(size_t)r * s->nb + k] = (float)(creal(v) * creal(v) + cimag(v) * cimag(v));
        }
    }
    free(w); free(in); free(out); free(tmp);
    return 0;
}

/* Averaging: adds a slot's spectrogram to the sum, or restarts the sum on a new geometry. */
int spec_add(spec_t *sum, const spec_t *s)
{
    if (!sum->p || sum->nsps != s->nsps || sum->step != s->step || sum->k0 != s->k0 || sum->nb != s->nb) {
        spec_free(sum);
        *sum = *s;
        sum->p = malloc(sizeof(float) * (size_t)s->rows * s->nb);
        memcpy(sum->p, s->p, sizeof(float) * (size_t)s->rows * s->nb);
        return sum->count = 1;
    }
    int rows = s->rows < sum->rows ? s->rows : sum->rows;
    for (size_t i = 0; i < (size_t)rows * s->nb; i++) sum->p[i] += s->p[i];
    return ++sum->count;
}

void spec_free(spec_t *s)
{
    free(s->p);
    memset(s, 0, sizeof *s);
}

/* ---- decoder -------------------------------------------------------------------------- */

typedef struct { int row, bin; double score; } cand_t;

static int by_score(const void *a, const void *b)
{
    double d = ((const cand_t *)b)->score - ((const cand_t *)a)->score;
    return d > 0 ? 1 : d < 0 ? -1 : 0;
}

static int by_float(const void *a, const void *b)
{
    float d = *(const float *)a - *(const float *)b;
    return d > 0 ? 1 : d < 0 ? -1 : 0;
}

static int by_snr(const void *a, const void *b) { return ((const hit_t *)b)->snr - ((const hit_t *)a)->snr; }

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1e3 + t.tv_nsec / 1e6;
}

#define P(r, k) ((double)s->p[(size_t)(r) * s->nb + (k)])

/* Mean power of the sync tones over the band's noise floor: about 1 for noise, the bin SNR for a signal. */
static double sync_score(const geom_t *g, const spec_t *s, int row, int bin, double noise)
{
    double on = 0;
    int n = 0;
    for (int j = 0; j < g->nsym; j++) {
        int r = row + 4 * j;
        if (g->sync[j] < 0 || r < 0 || r >= s->rows) continue;
        on += P(r, bin + g->sync[j] * g->step);
        n++;
    }
    return n ? on / (n * noise) : 0;
}

/* Soft bits of every data symbol, summed over the repetitions; then the CRC decides. */
static int demod(const geom_t *g, const spec_t *s, int row, int bin, double noise, uint8_t payload[10])
{
    double acc[INFO_BITS] = {0}, pw[64];
    int k = 0, m = 1 << g->bits;
    for (int j = 0; j < g->nsym; j++) {
        if (g->sync[j] >= 0) continue;
        int r = row + 4 * j;
        double top = 0;
        for (int t = 0; t < m; t++) {
            pw[t] = r >= 0 && r < s->rows ? P(r, bin + (g->tone0 + t) * g->step) / noise : 0;
            if (pw[t] > top) top = pw[t];
        }
        /* Bit log-likelihood of non-coherent M-FSK: log-sum-exp of the tone powers on each side. */
        for (int b = 0; b < g->bits; b++, k++) {
            double one = 0, zero = 0;
            for (int v = 0; v < m; v++) {
                double e = exp(pw[gray(v)] - top);
                if ((v >> (g->bits - 1 - b)) & 1) one += e; else zero += e;
            }
            acc[k % INFO_BITS] += log(one + 1e-300) - log(zero + 1e-300);
        }
    }
    /* Chase search: the hard decision, then it with one or two of the six least reliable bits flipped. */
    int weak[6];
    for (int w = 0; w < 6; w++) {
        weak[w] = -1;
        for (int i = 0; i < INFO_BITS; i++) {
            int taken = 0;
            for (int u = 0; u < w; u++) taken |= weak[u] == i;
            if (!taken && (weak[w] < 0 || fabs(acc[i]) < fabs(acc[weak[w]]))) weak[w] = i;
        }
    }
    for (int a = -1; a < 6; a++)
        for (int b = a < 0 ? -1 : a + 1; b < 6; b++) {
            if (a < 0 && b >= 0) break;
            uint8_t bits[INFO_BITS], check[INFO_BITS];
            for (int i = 0; i < INFO_BITS; i++) bits[i] = acc[i] > 0;
            if (a >= 0) bits[weak[a]] ^= 1;
            if (b >= 0) bits[weak[b]] ^= 1;
            memset(payload, 0, 10);
            for (int i = 0; i < 77; i++) if (bits[i]) payload[i / 8] |= (uint8_t)(0x80 >> (i % 8));
            info_bits(payload, check);
            if (memcmp(bits, check, INFO_BITS) == 0) return 0;
        }
    return -1;
}

/* Every signal with f0 in [lo_hz, hi_hz] and a start within about 1 s of nominal, also before
 * the capture's first sample (rows below 0 count as absent), each message once, strongest
 * first; stops at the budget (0 = none). */
int decode_spec(const geom_t *g, const spec_t *s, float lo_hz, float hi_hz, hit_t *hits, int cap, int budget_ms)
{
    double t0 = now_ms(), bin_hz = 12000.0 / (s->pad * s->nsps);
    int hop = s->nsps / 4, span = (g->ntones - 1) * g->step, found = 0;
    int r0 = (g->lead - 12000) / hop, r1 = (g->lead + 12000) / hop;
    int b0 = (int)ceil(lo_hz / bin_hz) - s->k0, b1 = (int)floor(hi_hz / bin_hz) - s->k0;
    if (r1 > s->rows - 1) r1 = s->rows - 1;
    if (b0 < 0) b0 = 0;
    if (b1 > s->nb - 1 - span) b1 = s->nb - 1 - span;
    if (r1 < r0 || b1 < b0 || cap <= 0) return 0;

    /* Noise per bin: the median power across the band (median of an exponential = ln 2 x mean). */
    size_t all = (size_t)s->rows * s->nb, every = all / 20000 + 1, ns = 0;
    float *sample = malloc(sizeof(float) * (all / every + 1));
    for (size_t i = 0; i < all; i += every) sample[ns++] = s->p[i];
    qsort(sample, ns, sizeof(float), by_float);
    double noise = sample[ns / 2] / log(2.0) + 1e-10 * s->nsps * s->count;   /* floor: about -100 dBFS */
    free(sample);

    int nr = r1 - r0 + 1, nbins = b1 - b0 + 1, nc = 0, room = 64;
    double *score = malloc(sizeof(double) * (size_t)nr * nbins);
    for (int r = 0; r < nr; r++)
        for (int b = 0; b < nbins; b++) score[(size_t)r * nbins + b] = sync_score(g, s, r0 + r, b0 + b, noise);
    cand_t *cand = malloc(sizeof(cand_t) * room);
    for (int r = 0; r < nr; r++)
        for (int b = 0; b < nbins; b++) {
            double v = score[(size_t)r * nbins + b];
            int peak = v >= 2.5;
            for (int dr = -1; dr <= 1 && peak; dr++)
                for (int db = -1; db <= 1 && peak; db++) {
                    int rr = r + dr, bb = b + db;
                    if ((dr || db) && rr >= 0 && rr < nr && bb >= 0 && bb < nbins && score[(size_t)rr * nbins + bb] > v) peak = 0;
                }
            if (!peak) continue;
            if (nc == room) cand = realloc(cand, sizeof(cand_t) * (room *= 2));
            cand[nc++] = (cand_t){r0 + r, b0 + b, v};
        }
    qsort(cand, nc, sizeof(cand_t), by_score);

    for (int c = 0; c < nc && c < 100 && found < cap; c++) {
        if (budget_ms > 0 && now_ms() - t0 > budget_ms) break;
        hit_t h;
        int ok = 0;
        memset(&h, 0, sizeof h);
        /* The sync grid is a quarter symbol by a fraction of a tone: the neighbours get a try too. */
        for (int d = 0; d < 9 && !ok; d++) {
            int row = cand[c].row + (d % 3 == 2 ? -1 : d % 3), bin = cand[c].bin + (d / 3 == 2 ? -1 : d / 3);
            if (row < r0 || bin < 0 || bin + span >= s->nb) continue;
            ok = demod(g, s, row, bin, noise, h.payload) == 0 && unpack77(h.payload, h.message, MSG_CHARS) == 0;
            if (ok) { cand[c].row = row; cand[c].bin = bin; }
        }
        if (!ok) continue;
        int dup = 0;
        for (int i = 0; i < found && !dup; i++) dup = !strcmp(hits[i].message, h.message);
        if (dup) continue;
        double sig = sync_score(g, s, cand[c].row, cand[c].bin, noise) * noise;   /* mean sync power */
        double snr = 10 * log10(fmax((sig - noise) / noise, 1e-3) * 4.8 / s->nsps);
        h.snr = (int)lrint(fmin(fmax(snr, -30), 30));
        h.freq = (float)((cand[c].bin + s->k0) * bin_hz);
        h.dt = (float)((cand[c].row * hop - g->lead) / 12000.0);
        h.score = (float)cand[c].score;
        hits[found++] = h;
    }
    free(score); free(cand);
    qsort(hits, found, sizeof(hit_t), by_snr);
    return found;
}
