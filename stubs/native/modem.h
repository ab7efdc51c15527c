/* STAND-IN: part of the small own M-FSK modem that replaces the native hcc_ft8 / hcc_q65
 * decoders of Ham Command Center, which are not in this repository. It is not the FT8/FT4/Q65
 * codec: same entry points, waveform geometry and hit layouts as the C# callers state, own
 * message packing, own sync and a CRC-checked repetition code. */
#ifndef HCC_MODEM_H
#define HCC_MODEM_H
#include <stdint.h>

#define MSG_CHARS 36
#define INFO_BITS 101 /* 77 payload bits + 24 CRC bits */

/* One mode's waveform: symbols, samples per symbol, tones, bits per data symbol, FFT bins
 * between tones, the FFT length in symbols, the nominal start (samples), the first data tone
 * and each symbol's sync tone (-1 for a data symbol). */
typedef struct {
    int nsym, nsps, ntones, bits, step, pad, lead, tone0;
    signed char sync[128];
} geom_t;

/* One decoded signal, before it is copied into the library's own hit struct. */
typedef struct {
    char message[MSG_CHARS];
    uint8_t payload[10];
    float freq, dt, score;
    int snr;
} hit_t;

/* Power spectrogram of a capture: rows every nsps/4 samples, bins of 12000/(pad nsps) Hz from k0. */
typedef struct {
    int nsps, step, pad, rows, k0, nb, count;
    float *p;
} spec_t;

void geom_ft8(geom_t *g);
void geom_ft4(geom_t *g);
int geom_q65(geom_t *g, int period, int letter);

int pack77(const char *text, uint8_t payload[10]);
int unpack77(const uint8_t payload[10], char *text, int cap);
int encode_tones(const geom_t *g, const uint8_t payload[10], uint8_t *tones);
int synthesize(const geom_t *g, const uint8_t *tones, float f0, short *pcm, int cap);

int spec_build(spec_t *s, const geom_t *g, const short *pcm, int n, float lo_hz, float hi_hz);
int spec_add(spec_t *sum, const spec_t *s);
void spec_free(spec_t *s);
int decode_spec(const geom_t *g, const spec_t *s, float lo_hz, float hi_hz, hit_t *hits, int cap, int budget_ms);

#endif
