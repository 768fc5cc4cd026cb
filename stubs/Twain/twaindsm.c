/*
 * Stands in for the TWAIN data source manager (twaindsm.dll) and the scanners behind it, so ZaldaRen.ScannerHost
 * can be run where there is no scanner. It exports DSM_Entry and answers the messages the host sends with two
 * sources that make their pages as they are scanned:
 *   "Stand-in Flatbed": one colour photo (6 x 4 inches) from the glass, native transfer, 75 to 600 dpi.
 *   "Stand-in Feeder":  three grey letter sheets in a duplex feeder, memory transfer only, 100, 150 or 200 dpi.
 * The feeder's stack is loaded again each time the source is opened. The host finds this library beside its
 * binary under the name twaindsm.dll and loads it through LoadLibraryEx (stubs/Twain/kernel32.c on Linux).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#pragma pack(push, 2)
typedef struct { uint16_t MajorNum, MinorNum, Language, Country; char Info[34]; } TW_VERSION;
typedef struct {
    uint32_t Id; TW_VERSION Version; uint16_t ProtocolMajor, ProtocolMinor; uint32_t SupportedGroups;
    char Manufacturer[34], ProductFamily[34], ProductName[34];
} TW_IDENTITY;
typedef struct { int16_t Whole; uint16_t Frac; } TW_FIX32;
typedef struct { uint16_t Cap, ConType; void *hContainer; } TW_CAPABILITY;
typedef struct { uint16_t ConditionCode, Data; } TW_STATUS;
typedef struct { void *pEvent; uint16_t TWMessage; } TW_EVENT;
typedef struct { uint16_t Count; uint32_t EOJ; } TW_PENDINGXFERS;
typedef struct { uint32_t MinBufSize, MaxBufSize, Preferred; } TW_SETUPMEMXFER;
typedef struct { uint32_t Flags, Length; void *TheMem; } TW_MEMORY;
typedef struct {
    uint16_t Compression; uint32_t BytesPerRow, Columns, Rows, XOffset, YOffset, BytesWritten; TW_MEMORY Memory;
} TW_IMAGEMEMXFER;
typedef struct {
    TW_FIX32 XResolution, YResolution; int32_t ImageWidth, ImageLength; int16_t SamplesPerPixel, BitsPerSample[8],
    BitsPerPixel; uint16_t Planar; int16_t PixelType; uint16_t Compression;
} TW_IMAGEINFO;
typedef struct { uint16_t InfoID, ItemType, NumItems, ReturnCode; uintptr_t Item; } TW_INFO;
typedef struct { uint32_t NumInfos; TW_INFO Info[1]; } TW_EXTIMAGEINFO;
typedef struct { uint32_t Size; void *DSM_Entry, *DSM_MemAllocate, *DSM_MemFree, *DSM_MemLock, *DSM_MemUnlock; } TW_ENTRYPOINT;
#pragma pack(pop)

enum { DG_CONTROL = 1, DG_IMAGE = 2, DF_DSM2 = 0x10000000, DF_DS2 = 0x40000000 };
enum {
    DAT_CAPABILITY = 0x001, DAT_EVENT = 0x002, DAT_IDENTITY = 0x003, DAT_PARENT = 0x004, DAT_PENDINGXFERS = 0x005,
    DAT_SETUPMEMXFER = 0x006, DAT_STATUS = 0x008, DAT_USERINTERFACE = 0x009, DAT_IMAGEINFO = 0x101,
    DAT_IMAGEMEMXFER = 0x103, DAT_IMAGENATIVEXFER = 0x104, DAT_EXTIMAGEINFO = 0x10b, DAT_ENTRYPOINT = 0x403,
};
enum {
    MSG_GET = 0x001, MSG_GETCURRENT = 0x002, MSG_GETFIRST = 0x004, MSG_GETNEXT = 0x005, MSG_SET = 0x006,
    MSG_RESET = 0x007, MSG_XFERREADY = 0x101, MSG_OPENDSM = 0x301, MSG_CLOSEDSM = 0x302, MSG_OPENDS = 0x401,
    MSG_CLOSEDS = 0x402, MSG_DISABLEDS = 0x501, MSG_ENABLEDS = 0x502, MSG_PROCESSEVENT = 0x601,
    MSG_ENDXFER = 0x701, MSG_STOPFEEDER = 0x702,
};
enum { TWRC_SUCCESS = 0, TWRC_FAILURE = 1, TWRC_DSEVENT = 4, TWRC_NOTDSEVENT = 5, TWRC_XFERDONE = 6, TWRC_ENDOFLIST = 7, TWRC_INFONOTSUPPORTED = 8 };
enum { TWCC_BUMMER = 1, TWCC_NODS = 3, TWCC_MAXCONNECTIONS = 4, TWCC_BADVALUE = 10, TWCC_SEQERROR = 11, TWCC_CAPUNSUPPORTED = 13 };
enum { TWON_ENUMERATION = 4, TWON_ONEVALUE = 5, TWON_RANGE = 6 };
enum { TWTY_INT16 = 1, TWTY_INT32 = 2, TWTY_UINT16 = 4, TWTY_BOOL = 6, TWTY_FIX32 = 7 };
enum {
    CAP_XFERCOUNT = 0x0001, ICAP_COMPRESSION = 0x0100, ICAP_PIXELTYPE = 0x0101, ICAP_UNITS = 0x0102,
    ICAP_XFERMECH = 0x0103, CAP_FEEDERENABLED = 0x1002, CAP_FEEDERLOADED = 0x1003, CAP_AUTOFEED = 0x1007,
    CAP_INDICATORS = 0x100b, CAP_PAPERDETECTABLE = 0x100d, CAP_UICONTROLLABLE = 0x100e, CAP_AUTOSCAN = 0x1010,
    CAP_DUPLEX = 0x1012, CAP_DUPLEXENABLED = 0x1013, ICAP_XRESOLUTION = 0x1118, ICAP_YRESOLUTION = 0x1119,
    ICAP_EXTIMAGEINFO = 0x112f, ICAP_AUTODISCARDBLANKPAGES = 0x1134, TWEI_PAGESIDE = 0x1245,
};
enum { NATIVE = 0, MEMORY = 2, BW = 0, GRAY = 1, RGB = 2 };

/* A capability: its item type, the values it takes (a list, a range, or any value), its current value, and
   whether it can be set (read-only ones report the device's state). */
typedef struct {
    uint16_t cap, type; int any, range, readonly, count; double items[4], min, max, step, current, initial;
} cap_t;

typedef struct {
    TW_IDENTITY identity;
    int feeder, width_inches_x2, height_inches_x2, sheets_loaded, msec_per_page;
    cap_t caps[20]; int ncaps;
} source_t;

static source_t sources[2];
static int nsources, next_source, manager_open;
static uint16_t manager_cc;

/* The open source's session: TWAIN state 4 (open), 5 (enabled), 6 (transfer ready), 7 (transferring). */
static source_t *open_source;
static int state, pending, sheets_left, page_number, last_side, strip_row, xfer_ready_sent;
static uint16_t source_cc;

static cap_t *find_cap(source_t *s, uint16_t cap)
{
    for (int i = 0; i < s->ncaps; i++) if (s->caps[i].cap == cap) return &s->caps[i];
    return NULL;
}

static void add_cap(source_t *s, uint16_t cap, uint16_t type, double current, int count, const double *items)
{
    cap_t *c = &s->caps[s->ncaps++];
    memset(c, 0, sizeof *c);
    c->cap = cap; c->type = type; c->current = c->initial = current; c->count = count;
    if (count < 0) c->any = 1;
    for (int i = 0; i < count; i++) c->items[i] = items[i];
}

static void add_range(source_t *s, uint16_t cap, double current, double min, double max, double step)
{
    add_cap(s, cap, TWTY_FIX32, current, 0, NULL);
    cap_t *c = &s->caps[s->ncaps - 1];
    c->range = 1; c->min = min; c->max = max; c->step = step;
}

static void describe(source_t *s, const char *name)
{
    TW_IDENTITY *id = &s->identity;
    memset(id, 0, sizeof *id);
    id->Id = (uint32_t)(s - sources) + 1;
    id->Version.MajorNum = 1; id->Version.Language = 13; id->Version.Country = 1;
    strcpy(id->Version.Info, "1.0 stand-in");
    id->ProtocolMajor = 2; id->ProtocolMinor = 4;
    id->SupportedGroups = DG_CONTROL | DG_IMAGE | DF_DS2;
    strcpy(id->Manufacturer, "ZaldaRen stand-in");
    strcpy(id->ProductFamily, "Stand-in");
    strcpy(id->ProductName, name);
}

static void set_up(void)
{
    static const double bools[] = { 0, 1 }, on[] = { 1 }, zero[] = { 0 };
    if (nsources) return;
    nsources = 2;

    source_t *flatbed = &sources[0];
    describe(flatbed, "Stand-in Flatbed");
    flatbed->width_inches_x2 = 12; flatbed->height_inches_x2 = 8; flatbed->msec_per_page = 300;
    add_cap(flatbed, ICAP_XFERMECH, TWTY_UINT16, NATIVE, 2, (double[]){ NATIVE, MEMORY });
    add_cap(flatbed, ICAP_PIXELTYPE, TWTY_UINT16, RGB, 3, (double[]){ BW, GRAY, RGB });
    add_range(flatbed, ICAP_XRESOLUTION, 150, 75, 600, 1);
    add_range(flatbed, ICAP_YRESOLUTION, 150, 75, 600, 1);

    source_t *feeder = &sources[1];
    describe(feeder, "Stand-in Feeder");
    feeder->feeder = 1; feeder->width_inches_x2 = 17; feeder->height_inches_x2 = 22; feeder->msec_per_page = 200;
    feeder->sheets_loaded = 3;
    add_cap(feeder, ICAP_XFERMECH, TWTY_UINT16, MEMORY, 1, (double[]){ MEMORY });
    add_cap(feeder, ICAP_PIXELTYPE, TWTY_UINT16, GRAY, 2, (double[]){ BW, GRAY });
    add_cap(feeder, ICAP_XRESOLUTION, TWTY_FIX32, 100, 3, (double[]){ 100, 150, 200 });
    add_cap(feeder, ICAP_YRESOLUTION, TWTY_FIX32, 100, 3, (double[]){ 100, 150, 200 });
    add_cap(feeder, CAP_FEEDERENABLED, TWTY_BOOL, 1, 1, on);
    add_cap(feeder, CAP_FEEDERLOADED, TWTY_BOOL, 1, 2, bools);
    add_cap(feeder, CAP_PAPERDETECTABLE, TWTY_BOOL, 1, 1, on);
    add_cap(feeder, CAP_AUTOFEED, TWTY_BOOL, 1, 2, bools);
    add_cap(feeder, CAP_AUTOSCAN, TWTY_BOOL, 0, 2, bools);
    add_cap(feeder, CAP_DUPLEX, TWTY_UINT16, 1, 1, on); /* TWDX_1PASSDUPLEX */
    add_cap(feeder, CAP_DUPLEXENABLED, TWTY_BOOL, 0, 2, bools);
    add_cap(feeder, ICAP_AUTODISCARDBLANKPAGES, TWTY_INT32, -1, 2, (double[]){ -2, -1 });
    add_cap(feeder, ICAP_EXTIMAGEINFO, TWTY_BOOL, 0, 2, bools);
    find_cap(feeder, CAP_FEEDERLOADED)->readonly = find_cap(feeder, CAP_PAPERDETECTABLE)->readonly
        = find_cap(feeder, CAP_DUPLEX)->readonly = 1;

    for (int i = 0; i < 2; i++) {
        source_t *s = &sources[i];
        add_cap(s, ICAP_COMPRESSION, TWTY_UINT16, 0, 1, zero);
        add_cap(s, ICAP_UNITS, TWTY_UINT16, 0, 1, zero);
        add_cap(s, CAP_INDICATORS, TWTY_BOOL, 1, 2, bools);
        add_cap(s, CAP_UICONTROLLABLE, TWTY_BOOL, 1, 1, on);
        add_cap(s, CAP_XFERCOUNT, TWTY_INT16, -1, -1, NULL);
        find_cap(s, CAP_UICONTROLLABLE)->readonly = 1;
    }
}

/* ---- memory the manager hands out (DAT_ENTRYPOINT): plain heap blocks, so a lock is the block itself ---- */

static void *mem_allocate(uint32_t size) { return calloc(1, size ? size : 1); }
static void mem_free(void *handle) { free(handle); }
static void *mem_lock(void *handle) { return handle; }
static void mem_unlock(void *handle) { (void)handle; }

/* ---- the page being scanned: a document (feeder) or a photo (flatbed), drawn pixel by pixel ---- */

static const uint8_t digits[10][5] = {
    { 7, 5, 5, 5, 7 }, { 2, 6, 2, 2, 7 }, { 7, 1, 7, 4, 7 }, { 7, 1, 7, 1, 7 }, { 5, 5, 7, 1, 1 },
    { 7, 4, 7, 1, 7 }, { 7, 4, 7, 5, 7 }, { 7, 1, 1, 1, 1 }, { 7, 5, 7, 5, 7 }, { 7, 5, 7, 1, 7 },
};

static int dpi, width, height, pixel;

static uint32_t mix(uint32_t a, uint32_t b) { a = (a ^ 0x9E3779B9u) * 0x85EBCA6Bu + b; return a ^ (a >> 13); }

/* Whether the page number, drawn in a 3 x 5 cell font from the top right, inks this point. */
static int number_inks(int x, int y, int cell)
{
    char text[12];
    int n = 0, value = page_number;
    do { text[n++] = (char)(value % 10); value /= 10; } while (value);
    int left = width - dpi / 2 - (n * 4) * cell, top = dpi / 2 + cell;
    if (y < top || y >= top + 5 * cell || x < left) return 0;
    int column = (x - left) / cell, glyph = n - 1 - column / 4, bit = column % 4;
    if (glyph < 0 || bit == 3) return 0;
    return digits[(int)text[glyph]][(y - top) / cell] >> (2 - bit) & 1;
}

/* Grey level of a document page: a frame, a heading band, the page number and lines of word-like marks. */
static uint8_t document(int x, int y)
{
    int margin = dpi / 2, unit = dpi / 12;
    if (x < margin || y < margin || x >= width - margin || y >= height - margin) return 255;
    if (number_inks(x, y, unit)) return 0;
    if (x < margin + 2 || y < margin + 2 || x >= width - margin - 2 || y >= height - margin - 2) return 40;
    int inner = x - margin - unit, line = (y - margin - 8 * unit) / (2 * unit);
    if (y < margin + unit || inner < 0) return 255;
    if (y < margin + 6 * unit) return last_side == 2 ? 255 : (inner < width / 3 ? 90 : 255);
    if (y < margin + 8 * unit || (y - margin - 8 * unit) % (2 * unit) >= unit) return 255;
    int at = 0;
    for (int word = 0; at < width - 2 * margin - 3 * unit; word++) {
        int length = (int)(mix(mix((uint32_t)page_number, (uint32_t)line), (uint32_t)word) % 6 + 2) * unit;
        if (inner < at + length) return inner < width - 2 * margin - 3 * unit ? 30 : 255;
        at += length + unit;
        if (inner < at) return 255;
    }
    return 255;
}

/* One pixel of the page, as the scanner reads it: grey, black/white, or red, green and blue. */
static void read_pixel(int x, int y, uint8_t *rgb)
{
    if (open_source->feeder) {
        uint8_t level = document(x, y);
        rgb[0] = rgb[1] = rgb[2] = level;
        return;
    }
    int unit = dpi / 8;
    if (number_inks(x, y, unit)) { rgb[0] = rgb[1] = rgb[2] = 0; return; }
    int cx = x - width / 3, cy = y - height / 2, r = height / 4;
    if (cx * cx + cy * cy < r * r) { rgb[0] = 250; rgb[1] = 200; rgb[2] = 40; return; }
    rgb[0] = (uint8_t)(40 + 120 * y / height);
    rgb[1] = (uint8_t)(120 + 100 * x / width);
    rgb[2] = (uint8_t)(230 - 60 * y / height);
}

static int bits_per_pixel(void) { return pixel == RGB ? 24 : pixel == GRAY ? 8 : 1; }

/* One row, top first, as the transfer packs it: bytes R,G,B (memory) or B,G,R (a DIB); 1-bit rows set white. */
static void read_row(int y, uint8_t *row, int dib)
{
    uint8_t rgb[3];
    memset(row, 0, (size_t)(width * bits_per_pixel() + 7) / 8);
    for (int x = 0; x < width; x++) {
        read_pixel(x, y, rgb);
        if (pixel == RGB) {
            row[3 * x] = dib ? rgb[2] : rgb[0]; row[3 * x + 1] = rgb[1]; row[3 * x + 2] = dib ? rgb[0] : rgb[2];
        } else if (pixel == GRAY) {
            row[x] = (uint8_t)((rgb[0] * 30 + rgb[1] * 59 + rgb[2] * 11) / 100);
        } else if ((rgb[0] * 30 + rgb[1] * 59 + rgb[2] * 11) / 100 >= 128) {
            row[x / 8] |= (uint8_t)(0x80 >> (x % 8));
        }
    }
}

static double current(uint16_t cap) { cap_t *c = find_cap(open_source, cap); return c ? c->current : 0; }

/* The next page comes under the head: its settings are read, and the scanner takes its time. */
static void start_page(void)
{
    dpi = (int)current(ICAP_XRESOLUTION);
    pixel = (int)current(ICAP_PIXELTYPE);
    width = open_source->width_inches_x2 * dpi / 2;
    height = open_source->height_inches_x2 * dpi / 2;
    page_number++;
    last_side = open_source->feeder && current(CAP_DUPLEXENABLED) != 0 ? (page_number % 2 ? 1 : 2) : 0;
    strip_row = 0;
    struct timespec wait = { 0, open_source->msec_per_page * 1000000L };
    nanosleep(&wait, NULL);
}

/* ---- capabilities ---- */

static void write_item(uint8_t *at, uint16_t type, double value)
{
    if (type == TWTY_FIX32) {
        TW_FIX32 fix = { (int16_t)value, (uint16_t)((value - (int16_t)value) * 65536) };
        memcpy(at, &fix, 4);
    } else if (type == TWTY_INT32) {
        int32_t v = (int32_t)value; memcpy(at, &v, 4);
    } else {
        int16_t v = (int16_t)value; memcpy(at, &v, 2);
    }
}

static double read_item(const uint8_t *at, uint16_t type)
{
    TW_FIX32 fix; int32_t i32; int16_t i16; uint16_t u16;
    switch (type) {
    case TWTY_FIX32: memcpy(&fix, at, 4); return fix.Whole + fix.Frac / 65536.0;
    case TWTY_INT32: memcpy(&i32, at, 4); return i32;
    case TWTY_INT16: memcpy(&i16, at, 2); return i16;
    default: memcpy(&u16, at, 2); return u16;
    }
}

static int item_size(uint16_t type) { return type == TWTY_FIX32 || type == TWTY_INT32 ? 4 : 2; }

static uint16_t get_cap(TW_CAPABILITY *capability)
{
    cap_t *c = find_cap(open_source, capability->Cap);
    if (!c) { source_cc = TWCC_CAPUNSUPPORTED; return TWRC_FAILURE; }
    if (c->cap == CAP_FEEDERLOADED) c->current = sheets_left > 0;
    uint8_t *container;
    if (c->range) {
        container = mem_allocate(2 + 5 * 4);
        capability->ConType = TWON_RANGE;
        double values[5] = { c->min, c->max, c->step, c->initial, c->current };
        for (int i = 0; i < 5; i++) write_item(container + 2 + 4 * i, c->type, values[i]);
    } else if (c->count > 1) {
        container = mem_allocate(14 + (uint32_t)(c->count * item_size(c->type)));
        capability->ConType = TWON_ENUMERATION;
        uint32_t count = (uint32_t)c->count, now = 0, initial = 0;
        for (int i = 0; i < c->count; i++) {
            if (c->items[i] == c->current) now = (uint32_t)i;
            if (c->items[i] == c->initial) initial = (uint32_t)i;
            write_item(container + 14 + i * item_size(c->type), c->type, c->items[i]);
        }
        memcpy(container + 2, &count, 4); memcpy(container + 6, &now, 4); memcpy(container + 10, &initial, 4);
    } else {
        container = mem_allocate(6);
        capability->ConType = TWON_ONEVALUE;
        write_item(container + 2, c->type, c->current);
    }
    memcpy(container, &c->type, 2);
    capability->hContainer = container;
    return TWRC_SUCCESS;
}

static uint16_t set_cap(TW_CAPABILITY *capability)
{
    cap_t *c = find_cap(open_source, capability->Cap);
    if (!c) { source_cc = TWCC_CAPUNSUPPORTED; return TWRC_FAILURE; }
    if (state != 4) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
    const uint8_t *container = mem_lock(capability->hContainer);
    uint16_t type;
    memcpy(&type, container, 2);
    if (capability->ConType != TWON_ONEVALUE || c->readonly) { source_cc = TWCC_BADVALUE; return TWRC_FAILURE; }
    double value = read_item(container + 2, type);
    int ok = c->any || (c->range && value >= c->min && value <= c->max);
    for (int i = 0; i < c->count; i++) ok |= c->items[i] == value;
    if (!ok) { source_cc = TWCC_BADVALUE; return TWRC_FAILURE; }
    c->current = value;
    return TWRC_SUCCESS;
}

/* ---- transfers ---- */

static void image_info(TW_IMAGEINFO *info)
{
    if (state == 6 && !width) start_page();
    memset(info, 0, sizeof *info);
    info->XResolution.Whole = info->YResolution.Whole = (int16_t)dpi;
    info->ImageWidth = width; info->ImageLength = height;
    info->SamplesPerPixel = pixel == RGB ? 3 : 1;
    for (int i = 0; i < info->SamplesPerPixel; i++) info->BitsPerSample[i] = pixel == BW ? 1 : 8;
    info->BitsPerPixel = (int16_t)bits_per_pixel();
    info->PixelType = (int16_t)pixel;
}

/* DAT_IMAGENATIVEXFER: the whole page as a bottom-up DIB in a block the host frees. Its resolution is left
   blank, as drivers routinely leave it; DAT_IMAGEINFO says it. */
static uint16_t native_transfer(void **handle)
{
    if (state != 6 || current(ICAP_XFERMECH) != NATIVE) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
    if (!width) start_page();
    int bits = bits_per_pixel(), colours = pixel == RGB ? 0 : 1 << bits;
    uint32_t stride = (uint32_t)((width * bits + 31) / 32 * 4), header = 40 + 4 * (uint32_t)colours;
    uint8_t *dib = mem_allocate(header + stride * (uint32_t)height);
    int32_t fields[] = { 40, width, height }, image = (int32_t)(stride * (uint32_t)height);
    int16_t planes_bits[] = { 1, (int16_t)bits };
    memcpy(dib, fields, 12); memcpy(dib + 12, planes_bits, 4); memcpy(dib + 20, &image, 4); memcpy(dib + 32, &colours, 4);
    for (int i = 0; i < colours; i++) memset(dib + 40 + 4 * i, colours == 2 ? i * 255 : i, 3);
    for (int y = 0; y < height; y++) read_row(y, dib + header + stride * (uint32_t)(height - 1 - y), 1);
    *handle = dib;
    state = 7;
    return TWRC_XFERDONE;
}

/* DAT_IMAGEMEMXFER: as many whole rows, top first, as the host's buffer holds; the last band ends the page. */
static uint16_t memory_transfer(TW_IMAGEMEMXFER *band)
{
    if (state < 6 || current(ICAP_XFERMECH) != MEMORY) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
    if (state == 6) { if (!width) start_page(); state = 7; }
    uint32_t stride = (uint32_t)(width * bits_per_pixel() + 7) / 8, rows = band->Memory.Length / stride;
    if (rows == 0) { source_cc = TWCC_BADVALUE; return TWRC_FAILURE; }
    if (rows > (uint32_t)(height - strip_row)) rows = (uint32_t)(height - strip_row);
    uint8_t *memory = band->Memory.TheMem;
    for (uint32_t r = 0; r < rows; r++) read_row(strip_row + (int)r, memory + r * stride, 0);
    band->Compression = 0; band->BytesPerRow = stride; band->Columns = (uint32_t)width; band->Rows = rows;
    band->XOffset = 0; band->YOffset = (uint32_t)strip_row; band->BytesWritten = rows * stride;
    strip_row += (int)rows;
    return strip_row >= height ? TWRC_XFERDONE : TWRC_SUCCESS;
}

static uint16_t pending_transfers(uint16_t msg, TW_PENDINGXFERS *xfers)
{
    if (msg == MSG_ENDXFER) {
        if (state < 6) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
        pending--;
        if (open_source->feeder && last_side != 1) sheets_left--;
    } else if (msg == MSG_STOPFEEDER) {
        if (!open_source->feeder || state != 6) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
        /* The sheet inside is finished: the back of a front already taken is still to come. */
        pending = last_side == 1 ? 1 : 0;
    } else if (msg == MSG_RESET) {
        if (open_source->feeder && last_side == 1) sheets_left--;
        pending = 0;
    } else {
        source_cc = TWCC_BADVALUE;
        return TWRC_FAILURE;
    }
    width = 0;
    state = pending > 0 ? 6 : 5;
    xfers->Count = (uint16_t)pending;
    xfers->EOJ = 0;
    return TWRC_SUCCESS;
}

static uint16_t enable(void)
{
    if (state != 4) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
    int sides = open_source->feeder && current(CAP_DUPLEXENABLED) != 0 ? 2 : 1;
    int wanted = (int)current(CAP_XFERCOUNT);
    pending = open_source->feeder ? sheets_left * sides : 1;
    if (wanted > 0 && wanted < pending) pending = wanted;
    page_number = 0; width = 0; xfer_ready_sent = 0;
    state = 5;
    return TWRC_SUCCESS;
}

/* DAT_EVENT: each message offered while enabled lets the source say a page is ready, once per batch. */
static uint16_t process_event(TW_EVENT *event)
{
    event->TWMessage = 0;
    if (state == 5 && pending > 0 && !xfer_ready_sent) {
        xfer_ready_sent = 1;
        state = 6;
        event->TWMessage = MSG_XFERREADY;
        return TWRC_DSEVENT;
    }
    return TWRC_NOTDSEVENT;
}

static uint16_t ext_image_info(TW_EXTIMAGEINFO *ext)
{
    if (state != 7) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
    for (uint32_t i = 0; i < ext->NumInfos; i++) {
        TW_INFO *info = &ext->Info[i];
        if (info->InfoID == TWEI_PAGESIDE && current(ICAP_EXTIMAGEINFO) != 0 && last_side) {
            info->ItemType = TWTY_UINT16; info->NumItems = 1; info->ReturnCode = TWRC_SUCCESS; info->Item = (uintptr_t)last_side;
        } else {
            info->NumItems = 0; info->ReturnCode = TWRC_INFONOTSUPPORTED;
        }
    }
    return TWRC_SUCCESS;
}

static uint16_t to_source(TW_IDENTITY *destination, uint32_t group, uint16_t argument, uint16_t msg, void *data)
{
    if (!open_source || destination->Id != open_source->identity.Id) { manager_cc = TWCC_NODS; return TWRC_FAILURE; }
    if (group == DG_CONTROL && argument == DAT_STATUS && msg == MSG_GET) {
        TW_STATUS *status = data;
        status->ConditionCode = source_cc; status->Data = 0;
        source_cc = 0;
        return TWRC_SUCCESS;
    }
    source_cc = 0;
    if (group == DG_CONTROL && argument == DAT_CAPABILITY && (msg == MSG_GET || msg == MSG_GETCURRENT)) return get_cap(data);
    if (group == DG_CONTROL && argument == DAT_CAPABILITY && msg == MSG_SET) return set_cap(data);
    if (group == DG_CONTROL && argument == DAT_USERINTERFACE && msg == MSG_ENABLEDS) return enable();
    if (group == DG_CONTROL && argument == DAT_USERINTERFACE && msg == MSG_DISABLEDS) {
        if (state != 5) { source_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
        state = 4;
        return TWRC_SUCCESS;
    }
    if (group == DG_CONTROL && argument == DAT_EVENT && msg == MSG_PROCESSEVENT) return process_event(data);
    if (group == DG_CONTROL && argument == DAT_PENDINGXFERS) return pending_transfers(msg, data);
    if (group == DG_CONTROL && argument == DAT_SETUPMEMXFER && msg == MSG_GET) {
        TW_SETUPMEMXFER *setup = data;
        setup->MinBufSize = 16 * 1024; setup->MaxBufSize = 1024 * 1024; setup->Preferred = 64 * 1024;
        return TWRC_SUCCESS;
    }
    if (group == DG_IMAGE && argument == DAT_IMAGEINFO && msg == MSG_GET && state >= 6) { image_info(data); return TWRC_SUCCESS; }
    if (group == DG_IMAGE && argument == DAT_IMAGENATIVEXFER && msg == MSG_GET) return native_transfer(data);
    if (group == DG_IMAGE && argument == DAT_IMAGEMEMXFER && msg == MSG_GET) return memory_transfer(data);
    if (group == DG_IMAGE && argument == DAT_EXTIMAGEINFO && msg == MSG_GET) return ext_image_info(data);
    source_cc = TWCC_SEQERROR;
    return TWRC_FAILURE;
}

static uint16_t open_ds(TW_IDENTITY *wanted)
{
    source_t *found = NULL;
    for (int i = 0; i < nsources; i++)
        if ((wanted->Id && wanted->Id == sources[i].identity.Id) || (!wanted->Id && !strncmp(wanted->ProductName, sources[i].identity.ProductName, 34)))
            found = &sources[i];
    if (!found) { manager_cc = TWCC_NODS; return TWRC_FAILURE; }
    if (open_source) { manager_cc = TWCC_MAXCONNECTIONS; return TWRC_FAILURE; }
    open_source = found;
    for (int i = 0; i < found->ncaps; i++) found->caps[i].current = found->caps[i].initial;
    sheets_left = found->sheets_loaded;
    state = 4;
    *wanted = found->identity;
    return TWRC_SUCCESS;
}

uint16_t DSM_Entry(TW_IDENTITY *origin, TW_IDENTITY *destination, uint32_t group, uint16_t argument, uint16_t msg, void *data)
{
    set_up();
    if (destination) return to_source(destination, group, argument, msg, data);
    if (group != DG_CONTROL) { manager_cc = TWCC_BUMMER; return TWRC_FAILURE; }
    if (argument == DAT_STATUS && msg == MSG_GET) {
        TW_STATUS *status = data;
        status->ConditionCode = manager_cc; status->Data = 0;
        manager_cc = 0;
        return TWRC_SUCCESS;
    }
    if (argument == DAT_PARENT && msg == MSG_OPENDSM) {
        origin->Id = 1;
        origin->SupportedGroups |= DF_DSM2;
        manager_open = 1;
        return TWRC_SUCCESS;
    }
    if (!manager_open) { manager_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
    if (argument == DAT_PARENT && msg == MSG_CLOSEDSM) {
        if (open_source) { manager_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
        manager_open = 0;
        return TWRC_SUCCESS;
    }
    if (argument == DAT_ENTRYPOINT && msg == MSG_GET) {
        TW_ENTRYPOINT *entry = data;
        entry->DSM_Entry = (void *)DSM_Entry; entry->DSM_MemAllocate = (void *)mem_allocate;
        entry->DSM_MemFree = (void *)mem_free; entry->DSM_MemLock = (void *)mem_lock; entry->DSM_MemUnlock = (void *)mem_unlock;
        return TWRC_SUCCESS;
    }
    if (argument == DAT_IDENTITY && (msg == MSG_GETFIRST || msg == MSG_GETNEXT)) {
        if (msg == MSG_GETFIRST) next_source = 0;
        if (next_source >= nsources) return TWRC_ENDOFLIST;
        *(TW_IDENTITY *)data = sources[next_source++].identity;
        return TWRC_SUCCESS;
    }
    if (argument == DAT_IDENTITY && msg == MSG_OPENDS) return open_ds(data);
    if (argument == DAT_IDENTITY && msg == MSG_CLOSEDS) {
        if (!open_source || state != 4) { manager_cc = TWCC_SEQERROR; return TWRC_FAILURE; }
        open_source = NULL;
        state = 0;
        return TWRC_SUCCESS;
    }
    manager_cc = TWCC_BUMMER;
    return TWRC_FAILURE;
}
