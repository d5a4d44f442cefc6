/* Stand-in for Windows' smart card service (winscard.dll) with one ACR122 reader and the NTAG
   sticker laid on it. The reader is the folder named by NFC_READER (default "reader"), plugged in
   while the folder exists. A sticker lies on it while the file "sticker" is in that folder; the
   file is the sticker's memory, 4 bytes a page from page 0, and writes change it. Only the calls
   that the program makes are here, with the 32-bit ints and UTF-16 strings that it declares. */

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define OK 0
#define E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define E_TIMEOUT ((int32_t)0x8010000A)
#define E_READER_UNAVAILABLE ((int32_t)0x80100017)
#define E_NO_READERS_AVAILABLE ((int32_t)0x8010002E)
#define W_REMOVED_CARD ((int32_t)0x80100069)
#define STATE_CHANGED 0x02
#define STATE_EMPTY 0x10
#define STATE_PRESENT 0x20
#define MAX_BYTES 1024

static const char reader_name[] = "ACR122 PICC Interface 0";

typedef struct
{
    const uint16_t *reader;
    void *user_data;
    int32_t current_state;
    int32_t event_state;
    int32_t atr_length;
    uint8_t atr[36];
} reader_state;

typedef struct
{
    uint32_t protocol;
    uint32_t pci_length;
} io_request;

static const char *reader_dir(void)
{
    const char *dir = getenv("NFC_READER");
    return dir && *dir ? dir : "reader";
}

static int plugged_in(void)
{
    struct stat st;
    return stat(reader_dir(), &st) == 0 && S_ISDIR(st.st_mode);
}

static void sticker_path(char *path, size_t size)
{
    snprintf(path, size, "%s/sticker", reader_dir());
}

static int sticker_there(void)
{
    char path[4096];
    struct stat st;
    sticker_path(path, sizeof path);
    return stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    *context = 1;
    return OK;
}

int32_t SCardReleaseContext(intptr_t context)
{
    return OK;
}

/* The names come as a multi-string: each name ends in a null, and the list in one more. */
int32_t SCardListReadersW(intptr_t context, const uint16_t *groups, uint16_t *readers, int32_t *length)
{
    int32_t needed = (int32_t)sizeof reader_name + 1;
    if (!plugged_in()) return E_NO_READERS_AVAILABLE;
    if (readers == NULL)
    {
        *length = needed;
        return OK;
    }
    if (*length < needed) return E_INSUFFICIENT_BUFFER;
    for (int i = 0; i < needed; i++) readers[i] = i < (int)sizeof reader_name ? (uint8_t)reader_name[i] : 0;
    *length = needed;
    return OK;
}

/* Answers at once from UNAWARE; otherwise polls until the sticker comes or goes, or the time runs out. */
int32_t SCardGetStatusChangeW(intptr_t context, int32_t timeout, reader_state *states, int32_t count)
{
    for (int32_t waited = 0; ; waited += 20)
    {
        if (!plugged_in()) return E_READER_UNAVAILABLE;
        int now = sticker_there() ? STATE_PRESENT : STATE_EMPTY;
        int changed = 0;
        for (int32_t i = 0; i < count; i++)
        {
            int differs = (states[i].current_state & (STATE_PRESENT | STATE_EMPTY)) != now;
            states[i].event_state = now | (differs ? STATE_CHANGED : 0);
            states[i].atr_length = 0;
            changed |= differs;
        }
        if (changed) return OK;
        if (timeout >= 0 && waited >= timeout) return E_TIMEOUT;
        usleep(20000);
    }
}

int32_t SCardConnectW(intptr_t context, const uint16_t *reader, int32_t share, int32_t protocols,
                      intptr_t *card, int32_t *active)
{
    if (!sticker_there()) return W_REMOVED_CARD;
    *card = 1;
    *active = 2;
    return OK;
}

int32_t SCardDisconnect(intptr_t card, int32_t disposition)
{
    return OK;
}

static int32_t answer(uint8_t *out, int32_t *out_length, const uint8_t *data, int32_t n, uint8_t sw1, uint8_t sw2)
{
    if (*out_length < n + 2) return E_INSUFFICIENT_BUFFER;
    if (n > 0) memcpy(out, data, n);
    out[n] = sw1;
    out[n + 1] = sw2;
    *out_length = n + 2;
    return OK;
}

/* The ACR122's own commands: FF CA get id, FF B0 read 16 bytes, FF D6 write one page. */
int32_t SCardTransmit(intptr_t card, const io_request *send_pci, const uint8_t *in, int32_t in_length,
                      void *recv_pci, uint8_t *out, int32_t *out_length)
{
    char path[4096];
    uint8_t memory[MAX_BYTES];
    sticker_path(path, sizeof path);
    FILE *f = fopen(path, "r+b");
    if (f == NULL) return W_REMOVED_CARD;
    int32_t size = (int32_t)fread(memory, 1, sizeof memory, f);
    int32_t rc;
    int page = in_length >= 4 ? in[3] : 0;
    if (in_length == 5 && in[0] == 0xFF && in[1] == 0xCA && in[2] == 0 && in[3] == 0 && size >= 8)
    {
        uint8_t id[7] = { memory[0], memory[1], memory[2], memory[4], memory[5], memory[6], memory[7] };
        rc = answer(out, out_length, id, 7, 0x90, 0x00);
    }
    else if (in_length == 5 && in[0] == 0xFF && in[1] == 0xB0 && in[2] == 0 && in[4] == 16 && page * 4 + 16 <= size)
        rc = answer(out, out_length, memory + page * 4, 16, 0x90, 0x00);
    else if (in_length == 9 && in[0] == 0xFF && in[1] == 0xD6 && in[2] == 0 && in[4] == 4 && page * 4 + 4 <= size)
    {
        fseek(f, page * 4, SEEK_SET);
        rc = fwrite(in + 5, 1, 4, f) == 4 ? answer(out, out_length, NULL, 0, 0x90, 0x00) : W_REMOVED_CARD;
    }
    else
        rc = answer(out, out_length, NULL, 0, 0x63, 0x00);
    fclose(f);
    return rc;
}
