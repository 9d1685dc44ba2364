// Stand-in for the native imaging library "QIL": the image processing entries (invert, cover, sub-image,
// affine-rect image, copy to 8-bit grey, change size, 3x3 filter, median, sharpness, erosion/dilation,
// convert, mirror). The pixel work is handed to OpenCV (core + imgproc). See qil.h.
// Angles follow the callers (WQilSearchPatternTool maps a straightened point back with Pt2d.Rotate(-angle)):
// a positive angle turns counter-clockwise as seen on the screen (y pointing down).
#include "qil.h"
#include <cmath>

static QilImage* Img(QID id) { return qil_get<QilImage>(id); }

// the colour bytes of every pixel (alpha of 32-bit images left alone) through a 256-entry table
void qil_apply_lut(QilImage& img, const uint8_t* lut)
{
    int n = img.Channels();
    for (int y = 0; y < img.h; ++y)
    {
        uint8_t* p = &img.data[(size_t)img.scan * y];
        for (int x = 0; x < img.w; ++x, p += n)
            for (int c = 0; c < (n == 4 ? 3 : n); ++c) p[c] = lut[p[c]];
    }
}

// the table of QIL_ConvertImage (and of a camera's Param2): invert, then offset, then stretch [min,max] to [0,255]
void qil_convert_lut(uint8_t* lut, bool bInvert, bool bOffset, int nOffsetValue, bool bStrech, int nMinValue, int nMaxValue)
{
    for (int i = 0; i < 256; ++i)
    {
        double v = bInvert ? 255 - i : i;
        if (bOffset) v += nOffsetValue;
        v = std::min(255.0, std::max(0.0, v));
        if (bStrech)
            v = nMaxValue == nMinValue ? (v >= nMinValue ? 255 : 0) : (v - nMinValue) * 255.0 / (nMaxValue - nMinValue);
        lut[i] = (uint8_t)std::lround(std::min(255.0, std::max(0.0, v)));
    }
}

// flip left-right (mirror X) and/or top-bottom (mirror Y) in place
void qil_mirror(QilImage& img, bool bMirrorX, bool bMirrorY)
{
    if (!bMirrorX && !bMirrorY) return;
    cv::Mat m = img.Mat();
    cv::flip(m.clone(), m, bMirrorX && bMirrorY ? -1 : (bMirrorX ? 1 : 0));
}

// a Mat with the channel count of bits (8, 24, 32) made from any 1/3/4-channel Mat
static cv::Mat ToChannels(const cv::Mat& m, int channels)
{
    if (m.channels() == channels) return m;
    static const int codes[5][5] = {
        {0, 0, 0, 0, 0},
        {0, 0, 0, cv::COLOR_GRAY2BGR, cv::COLOR_GRAY2BGRA},
        {0, 0, 0, 0, 0},
        {0, cv::COLOR_BGR2GRAY, 0, 0, cv::COLOR_BGR2BGRA},
        {0, cv::COLOR_BGRA2GRAY, 0, cv::COLOR_BGRA2BGR, 0}};
    cv::Mat out;
    cv::cvtColor(m, out, codes[m.channels()][channels]);
    return out;
}

QIL_API int QIL_InvertImage(QID id)
{
    QilImage* img = Img(id);
    if (!img) return Q_ERR_INVALIDPARAM;
    uint8_t lut[256];
    qil_convert_lut(lut, true, false, 0, false, 0, 255);
    qil_apply_lut(*img, lut);
    return Q_ERR_SUCCESS;
}

// put the cover image onto the base image with its top-left corner at (CoverX, CoverY), clipped to the base
QIL_API int QIL_CoverImage(QID BaseImageid, int CoverX, int CoverY, QID CoverImageid)
{
    QilImage* base = Img(BaseImageid);
    QilImage* cover = Img(CoverImageid);
    if (!base || !cover) return Q_ERR_INVALIDPARAM;
    cv::Mat dst = base->Mat();
    cv::Mat src = ToChannels(cover->Mat(), base->Channels());
    cv::Rect r = cv::Rect(CoverX, CoverY, cover->w, cover->h) & cv::Rect(0, 0, base->w, base->h);
    if (r.empty()) return Q_ERR_SUCCESS;
    src(cv::Rect(r.x - CoverX, r.y - CoverY, r.width, r.height)).copyTo(dst(r));
    return Q_ERR_SUCCESS;
}

// a new image holding the part of the source inside the rectangle (rounded to whole pixels, clipped to the image)
QIL_API int QIL_GetSubImage(QID* subimageid, QID srcimageid, QIL_RECTF rectSrc)
{
    QilImage* src = Img(srcimageid);
    if (!src) return Q_ERR_INVALIDPARAM;
    cv::Rect r((int)std::lround(rectSrc.x), (int)std::lround(rectSrc.y), (int)std::lround(rectSrc.w), (int)std::lround(rectSrc.h));
    r &= cv::Rect(0, 0, src->w, src->h);
    if (r.empty()) return Q_ERR_INVALIDPARAM;
    QilImage sub;
    sub.FromMat(src->Mat()(r));
    *subimageid = qil_new_image(sub);
    return Q_ERR_SUCCESS;
}

// the rectangle (x, y, w, h) turned by fAngle degrees about its centre, cut out of the source and straightened
// into a new w x h image; parts outside the source are black
QIL_API int QIL_GetAffineRectImage(QID* rectAffineimageid, QID srcimageid, QIL_RECTF rectAffine, double fAngle)
{
    QilImage* src = Img(srcimageid);
    int w = (int)std::lround(rectAffine.w), h = (int)std::lround(rectAffine.h);
    if (!src || w <= 0 || h <= 0) return Q_ERR_INVALIDPARAM;
    double a = fAngle * CV_PI / 180.0, c = std::cos(a), s = std::sin(a);
    // pixel centres: output (u, v) -> source centre + R(u - (w-1)/2, v - (h-1)/2), R counter-clockwise on the screen
    double hw = (w - 1) / 2.0, hh = (h - 1) / 2.0, cx = rectAffine.x + hw, cy = rectAffine.y + hh;
    cv::Mat M = (cv::Mat_<double>(2, 3) << c, s, cx - c * hw - s * hh, -s, c, cy + s * hw - c * hh);
    cv::Mat out;
    cv::warpAffine(src->Mat(), out, M, cv::Size(w, h), cv::INTER_LINEAR | cv::WARP_INVERSE_MAP, cv::BORDER_CONSTANT, cv::Scalar::all(0));
    QilImage img;
    img.FromMat(out);
    *rectAffineimageid = qil_new_image(img);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CetImageCopyTo8Grey(QID* dstimageid8Grey, QID srcimageid)
{
    QilImage* src = Img(srcimageid);
    if (!src) return Q_ERR_INVALIDPARAM;
    QilImage grey;
    grey.FromMat(src->Grey());
    *dstimageid8Grey = qil_new_image(grey);
    return Q_ERR_SUCCESS;
}

// nInterpolationMode: 0 nearest neighbour, 1 bilinear, 2 bicubic
QIL_API int QIL_ChangeImageSize(QID srcimageId, int newSizeX, int newSizeY, int nInterpolationMode, QID* newimageId)
{
    QilImage* src = Img(srcimageId);
    if (!src || newSizeX <= 0 || newSizeY <= 0 || nInterpolationMode < 0 || nInterpolationMode > 2) return Q_ERR_INVALIDPARAM;
    static const int modes[3] = {cv::INTER_NEAREST, cv::INTER_LINEAR, cv::INTER_CUBIC};
    cv::Mat out;
    cv::resize(src->Mat(), out, cv::Size(newSizeX, newSizeY), 0, 0, modes[nInterpolationMode]);
    QilImage img;
    img.FromMat(out);
    *newimageId = qil_new_image(img);
    return Q_ERR_SUCCESS;
}

// square filter of nFilterMtxSize coefficients (9 for 3x3, as QilDll passes the kernel's length), row by row:
// value = sum(coefficient * pixel) / weight + add, borders repeated; checkbound clamps to 0..255, else the
// low 8 bits are kept
QIL_API int QIL_ImageFilter(QID imageid, int nFilterMtxSize, const int* pFilterMtx, int weight, int add, BOOL checkbound)
{
    QilImage* img = Img(imageid);
    int k = (int)std::lround(std::sqrt((double)std::max(nFilterMtxSize, 0)));
    if (!img || !pFilterMtx || k * k != nFilterMtxSize || k % 2 == 0 || weight == 0) return Q_ERR_INVALIDPARAM;
    QilImage src = *img;
    int n = img->Channels(), r = k / 2;
    for (int y = 0; y < img->h; ++y)
    {
        uint8_t* d = &img->data[(size_t)img->scan * y];
        for (int x = 0; x < img->w; ++x)
            for (int c = 0; c < n; ++c)
            {
                long sum = 0;
                for (int j = -r; j <= r; ++j)
                {
                    const uint8_t* s = &src.data[(size_t)src.scan * std::min(std::max(y + j, 0), img->h - 1)];
                    for (int i = -r; i <= r; ++i)
                        sum += (long)pFilterMtx[(j + r) * k + i + r] * s[std::min(std::max(x + i, 0), img->w - 1) * n + c];
                }
                long v = sum / weight + add;
                d[x * n + c] = checkbound ? (uint8_t)std::min(255L, std::max(0L, v)) : (uint8_t)v;
            }
    }
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_ImageMedianFilter(QID imageid)
{
    QilImage* img = Img(imageid);
    if (!img) return Q_ERR_INVALIDPARAM;
    cv::Mat m = img->Mat();
    cv::medianBlur(m.clone(), m, 3);
    return Q_ERR_SUCCESS;
}

// sharpness of the grey image inside roi (clipped to the image): the mean squared Sobel gradient; the higher,
// the sharper. nMode only asks for debugging output, which the stand-in has none of.
QIL_API int QIL_GetImageSharpness(QID imageid, QIL_RECT roi, int nMode, double* SharpValue)
{
    QilImage* img = Img(imageid);
    if (!img) return Q_ERR_INVALIDPARAM;
    cv::Rect r = cv::Rect(roi.x, roi.y, roi.w, roi.h) & cv::Rect(0, 0, img->w, img->h);
    if (r.width < 3 || r.height < 3) return Q_ERR_INVALIDPARAM;
    cv::Mat g = img->Grey()(r), gx, gy;
    cv::Sobel(g, gx, CV_64F, 1, 0, 3, 1, 0, cv::BORDER_REPLICATE | cv::BORDER_ISOLATED);
    cv::Sobel(g, gy, CV_64F, 0, 1, 3, 1, 0, cv::BORDER_REPLICATE | cv::BORDER_ISOLATED);
    *SharpValue = cv::mean(gx.mul(gx) + gy.mul(gy))[0];
    return Q_ERR_SUCCESS;
}

// nCount passes of a 3x3 minimum (erosion) or maximum (dilation); bBinaryMode first makes every channel
// 0 or 255 (threshold 128) and works on that
static int Morph(QID imageid, int nCount, BOOL bBinaryMode, int op)
{
    QilImage* img = Img(imageid);
    if (!img || nCount < 0) return Q_ERR_INVALIDPARAM;
    cv::Mat m = img->Mat(), src = m.clone();
    if (bBinaryMode) cv::threshold(src, src, 127, 255, cv::THRESH_BINARY);
    if (nCount == 0) { src.copyTo(m); return Q_ERR_SUCCESS; }
    cv::morphologyEx(src, m, op, cv::getStructuringElement(cv::MORPH_RECT, cv::Size(3, 3)), cv::Point(-1, -1), nCount);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_ImageErosionFilter(QID imageid, int nCount, BOOL bBinaryMode) { return Morph(imageid, nCount, bBinaryMode, cv::MORPH_ERODE); }
QIL_API int QIL_ImageDilationFilter(QID imageid, int nCount, BOOL bBinaryMode) { return Morph(imageid, nCount, bBinaryMode, cv::MORPH_DILATE); }

QIL_API int QIL_ConvertImage(QID imageid, BOOL bInvert, BOOL bOffset, int nOffsetValue, BOOL bStrech, int nMinValue, int nMaxValue)
{
    QilImage* img = Img(imageid);
    if (!img) return Q_ERR_INVALIDPARAM;
    uint8_t lut[256];
    qil_convert_lut(lut, bInvert, bOffset, nOffsetValue, bStrech, nMinValue, nMaxValue);
    qil_apply_lut(*img, lut);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_MirrorImage(QID imageid, BOOL bMirrorX, BOOL bMirrorY)
{
    QilImage* img = Img(imageid);
    if (!img) return Q_ERR_INVALIDPARAM;
    qil_mirror(*img, bMirrorX, bMirrorY);
    return Q_ERR_SUCCESS;
}
