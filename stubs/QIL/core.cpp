// Stand-in for the native imaging library "QIL": licence and start, handles, and the basic image
// entries (create, free, copy, size, bits, BMP file read and write). See qil.h.
#include "qil.h"
#include <cstdio>

std::recursive_mutex& qil_mutex() { static std::recursive_mutex m; return m; }
QID qil_next_id() { static QID next = 1; return next++; }

std::string qil_str(const char16_t* s)
{
    std::string out;
    if (!s) return out;
    for (; *s; ++s)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); ++s; }
        if (c < 0x80) out += (char)c;
        else if (c < 0x800) { out += (char)(0xC0 | (c >> 6)); out += (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out += (char)(0xE0 | (c >> 12)); out += (char)(0x80 | ((c >> 6) & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
        else { out += (char)(0xF0 | (c >> 18)); out += (char)(0x80 | ((c >> 12) & 0x3F)); out += (char)(0x80 | ((c >> 6) & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
    }
    return out;
}

cv::Mat QilImage::Grey()
{
    cv::Mat m = Mat(), g;
    if (bits == 8) g = m.clone();
    else cv::cvtColor(m, g, bits == 24 ? cv::COLOR_BGR2GRAY : cv::COLOR_BGRA2GRAY);
    return g;
}

void QilImage::FromMat(const cv::Mat& m)
{
    Reset(m.cols, m.rows, m.channels() * 8);
    for (int y = 0; y < h; ++y) memcpy(&data[(size_t)y * scan], m.ptr(y), (size_t)w * Channels());
}

QID qil_new_image(const QilImage& img) { return qil_add(std::make_shared<QilImage>(img)); }

// ---- licence and start: nothing passes the licence check, ever
QIL_API int QIL_Initial(const char16_t*, int) { return Q_ERR_INVALIDKEY; }
QIL_API int QIL_Close() { return Q_ERR_SUCCESS; }
QIL_API BOOL QIL_FunTest1(int) { return 0; }
QIL_API int QIL_FunTest2(int) { return 0; }
QIL_API int QIL_FunTest3(int, int) { return 0; }

// ---- basic image entries
QIL_API int QIL_CreateImage(int width, int height, int bitcount, const uint8_t* pBits, QID* id)
{
    if (width <= 0 || height <= 0 || (bitcount != 8 && bitcount != 24 && bitcount != 32)) return Q_ERR_INVALIDPARAM;
    auto img = std::make_shared<QilImage>(width, height, bitcount);
    if (pBits) memcpy(img->data.data(), pBits, img->data.size());
    *id = qil_add(img);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeImage(QID id) { return qil_free<QilImage>(id) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM; }

QIL_API int QIL_GetImageCopy(QID src, QID* dst)
{
    QilImage* img = qil_get<QilImage>(src);
    if (!img) return Q_ERR_INVALIDPARAM;
    *dst = qil_new_image(*img);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CopyImage(QID dst, QID src)
{
    QilImage* d = qil_get<QilImage>(dst);
    QilImage* s = qil_get<QilImage>(src);
    if (!d || !s) return Q_ERR_INVALIDPARAM;
    *d = *s;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetImageWidth(QID id) { QilImage* i = qil_get<QilImage>(id); return i ? i->w : 0; }
QIL_API int QIL_GetImageHeight(QID id) { QilImage* i = qil_get<QilImage>(id); return i ? i->h : 0; }
QIL_API int QIL_GetImageBitCount(QID id) { QilImage* i = qil_get<QilImage>(id); return i ? i->bits : 0; }
QIL_API int QIL_GetImageScanWidth(QID id) { QilImage* i = qil_get<QilImage>(id); return i ? i->scan : 0; }
QIL_API int QIL_GetImageGetBitsSize(QID id) { QilImage* i = qil_get<QilImage>(id); return i ? (int)i->data.size() : 0; }
QIL_API uint8_t* QIL_GetImageBits(QID id) { QilImage* i = qil_get<QilImage>(id); return i ? i->data.data() : nullptr; }

// ---- BMP files, written by hand: 8 (grey palette), 24 and 32 bits, bottom-up or top-down
static uint32_t rd32(const uint8_t* p) { return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24); }
static void wr32(uint8_t* p, uint32_t v) { for (int i = 0; i < 4; ++i) p[i] = (uint8_t)(v >> (8 * i)); }

QIL_API int QIL_CreateImageFromFile(const char16_t* name, QID* id)
{
    FILE* f = fopen(qil_str(name).c_str(), "rb");
    if (!f) return Q_ERR_RWFILE;
    std::vector<uint8_t> b;
    uint8_t buf[65536];
    size_t n;
    while ((n = fread(buf, 1, sizeof(buf), f)) > 0) b.insert(b.end(), buf, buf + n);
    fclose(f);
    if (b.size() < 54 || b[0] != 'B' || b[1] != 'M') return Q_ERR_RWFILE;
    uint32_t off = rd32(&b[10]), hdr = rd32(&b[14]);
    int w = (int)rd32(&b[18]), h = (int)rd32(&b[22]);
    int bpp = b[28] | (b[29] << 8);
    uint32_t comp = rd32(&b[30]);
    bool topDown = h < 0;
    if (topDown) h = -h;
    if (w <= 0 || h <= 0 || (comp != 0 && comp != 3) || (bpp != 8 && bpp != 24 && bpp != 32)) return Q_ERR_RWFILE;
    int srcScan = ((w * bpp / 8) + 3) & ~3;
    if (off + (size_t)srcScan * h > b.size()) return Q_ERR_RWFILE;
    const uint8_t* pal = &b[14 + hdr];
    bool grey = true;
    if (bpp == 8)
        for (int i = 0; i < 256 && grey && pal + 4 * i + 2 < &b[off]; ++i)
            grey = pal[4 * i] == i && pal[4 * i + 1] == i && pal[4 * i + 2] == i;
    auto img = std::make_shared<QilImage>(w, h, (bpp == 8 && !grey) ? 24 : bpp);
    for (int y = 0; y < h; ++y)
    {
        const uint8_t* s = &b[off + (size_t)srcScan * (topDown ? y : h - 1 - y)];
        uint8_t* d = &img->data[(size_t)img->scan * y];
        if (bpp == 8 && !grey)
            for (int x = 0; x < w; ++x) memcpy(d + 3 * x, pal + 4 * s[x], 3);
        else
            memcpy(d, s, (size_t)w * bpp / 8);
    }
    *id = qil_add(img);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SaveImageToBmpFile(QID id, const char16_t* name)
{
    QilImage* img = qil_get<QilImage>(id);
    if (!img) return Q_ERR_INVALIDPARAM;
    int palSize = img->bits == 8 ? 1024 : 0;
    uint32_t off = 54 + palSize, size = off + (uint32_t)img->data.size();
    std::vector<uint8_t> hd(off, 0);
    hd[0] = 'B'; hd[1] = 'M';
    wr32(&hd[2], size); wr32(&hd[10], off); wr32(&hd[14], 40);
    wr32(&hd[18], img->w); wr32(&hd[22], img->h);
    hd[26] = 1; hd[28] = (uint8_t)img->bits;
    wr32(&hd[34], (uint32_t)img->data.size());
    wr32(&hd[38], 2835); wr32(&hd[42], 2835);
    for (int i = 0; i < palSize / 4; ++i) { hd[54 + 4 * i] = hd[55 + 4 * i] = hd[56 + 4 * i] = (uint8_t)i; }
    FILE* f = fopen(qil_str(name).c_str(), "wb");
    if (!f) return Q_ERR_RWFILE;
    bool ok = fwrite(hd.data(), 1, hd.size(), f) == hd.size();
    for (int y = img->h - 1; y >= 0 && ok; --y) ok = fwrite(&img->data[(size_t)img->scan * y], 1, img->scan, f) == (size_t)img->scan;
    fclose(f);
    return ok ? Q_ERR_SUCCESS : Q_ERR_RWFILE;
}

// ---- the Matrox MIL handles QIL runs on (WCodeTool hands them to MIL): non-zero handles
QIL_API intptr_t gf_GetMilApplication() { return 1; }
QIL_API intptr_t gf_GetMilSystem() { return 2; }
