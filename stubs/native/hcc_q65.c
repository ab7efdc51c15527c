/* STAND-IN for the native hcc_q65 library of Ham Command Center (not in this repository):
 * Q65 packing, tones, synthesis, decoding and averaging through the small own modem in
 * modem.c. Only the entry points the C# code calls. */
#include "modem.h"
#include <stdlib.h>
#include <string.h>

/* Mirrors HccQ65Hit in Core/Ft8Core.cs. */
typedef struct {
    char message[MSG_CHARS];
    float freq_hz, dt;
    int snr, qflag, navg;
    float sync_score;
    uint8_t payload[10];
} hcc_q65_hit_t;

int hcc_q65_pack77(const char *message, uint8_t *payload10) { return pack77(message, payload10); }

int hcc_q65_encode_tones(const uint8_t *payload10, uint8_t *tones85)
{
    geom_t g;
    geom_q65(&g, 30, 'A');   /* the tone sequence does not depend on the submode */
    return encode_tones(&g, payload10, tones85);
}

int hcc_q65_wave_samples(int period_s, int letter)
{
    geom_t g;
    return geom_q65(&g, period_s, letter) ? 0 : g.lead + g.nsym * g.nsps;
}

int hcc_q65_synthesize(const uint8_t *tones85, int period_s, int letter, float freq_hz, int sample_rate, short *pcm, int cap)
{
    geom_t g;
    if (sample_rate != 12000 || geom_q65(&g, period_s, letter)) return -1;
    return synthesize(&g, tones85, freq_hz, pcm, cap);
}

/* The averaging accumulator: the summed spectrogram of successive slots. */
void *hcc_q65_avg_new(void) { return calloc(1, sizeof(spec_t)); }

void hcc_q65_avg_free(void *avg)
{
    if (!avg) return;
    spec_free(avg);
    free(avg);
}

void hcc_q65_avg_clear(void *avg)
{
    if (avg) spec_free(avg);
}

static int run(const short *pcm, int samples, int sample_rate, int period_s, int letter, float f_min, float f_max,
               float rx_hz, float f_tol, spec_t *avg, hcc_q65_hit_t *hits, int hit_cap, int budget_ms)
{
    geom_t g;
    spec_t s;
    hit_t found[32];
    if (sample_rate != 12000 || geom_q65(&g, period_s, letter)) return 0;
    /* A tolerance around the RX frequency narrows the search; 0 searches the whole window. */
    if (f_tol > 0 && rx_hz > 0) {
        if (rx_hz - f_tol > f_min) f_min = rx_hz - f_tol;
        if (rx_hz + f_tol < f_max) f_max = rx_hz + f_tol;
    }
    if (spec_build(&s, &g, pcm, samples, f_min, f_max)) return 0;
    int navg = 1;
    spec_t *use = &s;
    if (avg) { navg = spec_add(avg, &s); use = avg; }
    int n = decode_spec(&g, use, f_min, f_max, found, hit_cap < 32 ? hit_cap : 32, budget_ms);
    spec_free(&s);
    for (int i = 0; i < n; i++) {
        memset(&hits[i], 0, sizeof hits[i]);
        memcpy(hits[i].message, found[i].message, MSG_CHARS);
        memcpy(hits[i].payload, found[i].payload, 10);
        hits[i].freq_hz = found[i].freq;
        hits[i].dt = found[i].dt;
        hits[i].snr = found[i].snr;
        hits[i].navg = navg;
        hits[i].sync_score = found[i].score;
    }
    return n;
}

/* Drift and the AP calls are accepted; the stand-in searches neither. */
int hcc_q65_decode_pcm_drift(const short *pcm, int samples, int sample_rate, int period_s, int letter,
                             float f_min, float f_max, float rx_hz, float f_tol, float max_drift,
                             const char *my_call, const char *dx_call, hcc_q65_hit_t *hits, int hit_cap, int budget_ms)
{
    (void)max_drift; (void)my_call; (void)dx_call;
    return run(pcm, samples, sample_rate, period_s, letter, f_min, f_max, rx_hz, f_tol, NULL, hits, hit_cap, budget_ms);
}

int hcc_q65_decode_pcm_avg(const short *pcm, int samples, int sample_rate, int period_s, int letter,
                           float f_min, float f_max, float rx_hz, float f_tol, float max_drift, void *avg,
                           const char *my_call, const char *dx_call, hcc_q65_hit_t *hits, int hit_cap, int budget_ms)
{
    (void)max_drift; (void)my_call; (void)dx_call;
    return run(pcm, samples, sample_rate, period_s, letter, f_min, f_max, rx_hz, f_tol, avg, hits, hit_cap, budget_ms);
}
