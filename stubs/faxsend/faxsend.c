/*
 * faxsend.c: stands in for faxsend.dll (the T.30 sender that FaxSendNative calls),
 * over Debian's libspandsp, which does the T.30 work. Built on Linux to
 * libfaxsend.dll.so, which DllImport("faxsend.dll") loads from the app's folder.
 *
 * The nine exports match src/FaxSendNative.cs: cdecl, the same argument types.
 * Completion codes are spandsp's T30_ERR_* values (FaxTestStages.T30ErrorNames).
 * Not thread-safe: the caller serializes calls on a handle (T30AudioBridge does).
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <tiffio.h>
#include <spandsp.h>

#define FAXSEND_API __attribute__((visibility("default")))

typedef void (*completion_cb)(void *user, int completionCode, int pagesTx, int bitRate);
typedef void (*frame_cb)(void *user, int incoming, const uint8_t *msg, int len);
typedef void (*phase_cb)(void *user, int resultCode);

typedef struct
{
    fax_state_t *fax;
    completion_cb completion;
    void *completion_user;
    frame_cb frame;
    void *frame_user;
    phase_cb phase_b;
    void *phase_b_user;
    phase_cb phase_d;
    void *phase_d_user;
} faxsend_t;

/* spandsp's handlers, each handing on to the callback set for it. */

static void on_phase_e(t30_state_t *t30, void *user, int completion_code)
{
    faxsend_t *h = user;
    t30_stats_t stats;

    t30_get_transfer_statistics(t30, &stats);
    if (h->completion)
        h->completion(h->completion_user, completion_code, stats.pages_tx, stats.bit_rate);
}

static void on_frame(t30_state_t *t30, void *user, int direction, const uint8_t msg[], int len)
{
    faxsend_t *h = user;

    (void) t30;
    if (h->frame)
        h->frame(h->frame_user, direction ? 1 : 0, msg, len);
}

static int on_phase_b(t30_state_t *t30, void *user, int result)
{
    faxsend_t *h = user;

    (void) t30;
    if (h->phase_b)
        h->phase_b(h->phase_b_user, result);
    return T30_ERR_OK;
}

static int on_phase_d(t30_state_t *t30, void *user, int result)
{
    faxsend_t *h = user;

    (void) t30;
    if (h->phase_d)
        h->phase_d(h->phase_d_user, result);
    return T30_ERR_OK;
}

/* True when the file exists and libtiff opens it. */
static int tiff_readable(const char *path)
{
    FILE *f;
    TIFF *tif;

    if (path == NULL || (f = fopen(path, "rb")) == NULL)
        return 0;
    fclose(f);
    if ((tif = TIFFOpen(path, "r")) == NULL)
        return 0;
    TIFFClose(tif);
    return 1;
}

/* A calling-party sender of tiffPath under localIdent; NULL when it cannot be made. */
FAXSEND_API void *faxsend_create(const char *tiffPath, const char *localIdent)
{
    faxsend_t *h;
    t30_state_t *t30;

    if (!tiff_readable(tiffPath))
        return NULL;
    if ((h = calloc(1, sizeof(*h))) == NULL)
        return NULL;
    if ((h->fax = fax_init(NULL, TRUE)) == NULL)
    {
        free(h);
        return NULL;
    }
    t30 = fax_get_t30_state(h->fax);
    t30_set_tx_ident(t30, localIdent ? localIdent : "");
    t30_set_tx_file(t30, tiffPath, -1, -1);
    t30_set_phase_b_handler(t30, on_phase_b, h);
    t30_set_phase_d_handler(t30, on_phase_d, h);
    t30_set_phase_e_handler(t30, on_phase_e, h);
    t30_set_real_time_frame_handler(t30, on_frame, h);
    return h;
}

FAXSEND_API void faxsend_set_completion_callback(void *handle, completion_cb cb, void *user)
{
    faxsend_t *h = handle;

    if (h == NULL)
        return;
    h->completion = cb;
    h->completion_user = user;
}

FAXSEND_API void faxsend_set_frame_callback(void *handle, frame_cb cb, void *user)
{
    faxsend_t *h = handle;

    if (h == NULL)
        return;
    h->frame = cb;
    h->frame_user = user;
}

FAXSEND_API void faxsend_set_phase_b_callback(void *handle, phase_cb cb, void *user)
{
    faxsend_t *h = handle;

    if (h == NULL)
        return;
    h->phase_b = cb;
    h->phase_b_user = user;
}

FAXSEND_API void faxsend_set_phase_d_callback(void *handle, phase_cb cb, void *user)
{
    faxsend_t *h = handle;

    if (h == NULL)
        return;
    h->phase_d = cb;
    h->phase_d_user = user;
}

/* T30_SUPPORT_* bits, passed through. */
FAXSEND_API void faxsend_set_supported_modems(void *handle, int supportedModems)
{
    faxsend_t *h = handle;

    if (h)
        t30_set_supported_modems(fax_get_t30_state(h->fax), supportedModems);
}

FAXSEND_API void faxsend_set_supported_compressions(void *handle, int supportedCompressions)
{
    faxsend_t *h = handle;

    if (h)
        t30_set_supported_compressions(fax_get_t30_state(h->fax), supportedCompressions);
}

/* Received 8 kHz samples in; returns what fax_rx returns. */
FAXSEND_API int faxsend_rx(void *handle, int16_t *samples, int count)
{
    faxsend_t *h = handle;

    if (h == NULL || samples == NULL || count <= 0)
        return 0;
    return fax_rx(h->fax, samples, count);
}

/* 8 kHz samples to send out; returns how many were written (up to maxCount). */
FAXSEND_API int faxsend_tx(void *handle, int16_t *outBuffer, int maxCount)
{
    faxsend_t *h = handle;

    if (h == NULL || outBuffer == NULL || maxCount <= 0)
        return 0;
    return fax_tx(h->fax, outBuffer, maxCount);
}

FAXSEND_API void faxsend_free(void *handle)
{
    faxsend_t *h = handle;

    if (h == NULL)
        return;
    fax_free(h->fax);
    free(h);
}
