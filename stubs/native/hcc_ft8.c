/* STAND-IN for the native hcc_ft8 library of Ham Command Center (not in this repository):
 * FT8/FT4 packing, tones, synthesis and decoding through the small own modem in modem.c.
 * Only the entry points the C# code calls. */
#include "modem.h"
#include <string.h>

/* Mirrors HccFt8Hit in Core/Ft8Core.cs. */
typedef struct {
    char message[MSG_CHARS];
    float freq_hz, dt;
    int snr, ldpc_errors;
    uint8_t payload[10];
} hcc_ft8_hit_t;

int hcc_ft8_pack77(const char *message, uint8_t *payload10) { return pack77(message, payload10); }

int hcc_ft8_encode_tones(const uint8_t *payload10, uint8_t *tones79)
{
    geom_t g;
    geom_ft8(&g);
    return encode_tones(&g, payload10, tones79);
}

int hcc_ft8_encode_tones_ft4(const uint8_t *payload10, uint8_t *tones105)
{
    geom_t g;
    geom_ft4(&g);
    return encode_tones(&g, payload10, tones105);
}

int hcc_ft8_synthesize(const uint8_t *tones79, float freq_hz, int sample_rate, short *pcm, int cap)
{
    geom_t g;
    geom_ft8(&g);
    return sample_rate == 12000 ? synthesize(&g, tones79, freq_hz, pcm, cap) : -1;
}

int hcc_ft8_synthesize_ft4(const uint8_t *tones105, float freq_hz, int sample_rate, short *pcm, int cap)
{
    geom_t g;
    geom_ft4(&g);
    return sample_rate == 12000 ? synthesize(&g, tones105, freq_hz, pcm, cap) : -1;
}

/* protocol: 0 FT4, 1 FT8 (FtxProtocol). LDPC iterations have no meaning here. */
int hcc_ftx_decode_pcm(const short *pcm, int samples, int sample_rate, int protocol, float f_min, float f_max,
                       hcc_ft8_hit_t *hits, int hit_cap, int max_ldpc_iters, int budget_ms)
{
    geom_t g;
    spec_t s;
    hit_t found[64];
    (void)max_ldpc_iters;
    if (sample_rate != 12000 || protocol < 0 || protocol > 1) return 0;
    if (protocol == 0) geom_ft4(&g); else geom_ft8(&g);
    if (spec_build(&s, &g, pcm, samples, f_min, f_max)) return 0;
    int n = decode_spec(&g, &s, f_min, f_max, found, hit_cap < 64 ? hit_cap : 64, budget_ms);
    spec_free(&s);
    for (int i = 0; i < n; i++) {
        memset(&hits[i], 0, sizeof hits[i]);
        memcpy(hits[i].message, found[i].message, MSG_CHARS);
        memcpy(hits[i].payload, found[i].payload, 10);
        hits[i].freq_hz = found[i].freq;
        hits[i].dt = found[i].dt;
        hits[i].snr = found[i].snr;
    }
    return n;
}

/* The AP variant: our call is accepted; the stand-in decodes without a priori bits. */
int hcc_ftx_decode_pcm_ap(const short *pcm, int samples, int sample_rate, int protocol, float f_min, float f_max,
                          hcc_ft8_hit_t *hits, int hit_cap, int max_ldpc_iters, int budget_ms, const char *our_call)
{
    (void)our_call;
    return hcc_ftx_decode_pcm(pcm, samples, sample_rate, protocol, f_min, f_max, hits, hit_cap, max_ldpc_iters, budget_ms);
}
