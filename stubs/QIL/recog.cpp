// Stand-in for the native imaging library "QIL": its recognition helpers, each working in a ROI of an
// image (QilDll.cs "图像识别辅助"): Data Matrix and barcode reading (handed to zxing-cpp), text
// reading (handed to tesseract), the dominant circle, synthetic geometric models (search.cpp's
// matcher) and the crossing of a chessboard's lines (OpenCV). See qil.h.
#include "qil.h"
#include <cmath>
#define ZX_USE_UTF8   // zxing-cpp: Result::text() in UTF-8
#include <ZXing/ReadBarcode.h>
#include <tesseract/baseapi.h>

// the ROI clipped to the image; false when nothing of it is left
static bool qil_roi(const QilImage* img, const QIL_RECT& roi, cv::Rect& r)
{
    r = cv::Rect(roi.x, roi.y, roi.w, roi.h) & cv::Rect(0, 0, img->w, img->h);
    return r.area() > 0;
}

// UTF-8 into a caller's UTF-16 buffer of cap characters, NUL-terminated
static void qil_put_str(char16_t* dst, int cap, const std::string& s)
{
    if (!dst || cap <= 0) return;
    int n = 0;
    for (size_t i = 0; i < s.size();)
    {
        uint32_t c = (uint8_t)s[i];
        int len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
        if (len > 1) c &= 0x3F >> (len - 1);
        for (int k = 1; k < len && i + k < s.size(); ++k) c = (c << 6) | ((uint8_t)s[i + k] & 0x3F);
        i += len;
        if (c >= 0x10000)
        {
            if (n + 2 > cap - 1) break;
            c -= 0x10000;
            dst[n++] = (char16_t)(0xD800 + (c >> 10));
            dst[n++] = (char16_t)(0xDC00 + (c & 0x3FF));
        }
        else
        {
            if (n + 1 > cap - 1) break;
            dst[n++] = (char16_t)c;
        }
    }
    dst[n] = 0;
}

// the first code of the given formats that zxing-cpp reads in the grey ROI
static ZXing::Result qil_read_code(cv::Mat grey, ZXing::BarcodeFormats formats)
{
    ZXing::ImageView view(grey.data, grey.cols, grey.rows, ZXing::ImageFormat::Lum, (int)grey.step);
    ZXing::DecodeHints hints;
    hints.setFormats(formats).setTryHarder(true).setTryRotate(true);
    return ZXing::ReadBarcode(view, hints);
}

// Data Matrix in the ROI: its text and its four corners (image coordinates)
QIL_API int QIL_ReadBarcodeDM(QID imageid, QIL_RECT roi, int nMaxCode, char16_t* strCode,
                              QIL_POINTF* pt1, QIL_POINTF* pt2, QIL_POINTF* pt3, QIL_POINTF* pt4)
{
    QilImage* img = qil_get<QilImage>(imageid);
    cv::Rect r;
    if (!img || !qil_roi(img, roi, r)) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey()(r).clone();
    ZXing::Result res = qil_read_code(grey, ZXing::BarcodeFormat::DataMatrix);
    if (!res.isValid()) return Q_ERR_NOFINDGRAPH;
    qil_put_str(strCode, nMaxCode, res.text());
    QIL_POINTF* pts[4] = { pt1, pt2, pt3, pt4 };
    for (int i = 0; i < 4; ++i)
    {
        pts[i]->x = res.position()[i].x + r.x;
        pts[i]->y = res.position()[i].y + r.y;
    }
    return Q_ERR_SUCCESS;
}

// 1-D or QR code in the ROI, whatever the symbology. nBarcodeType narrows it when it holds bits of
// zxing-cpp's BarcodeFormat for 1-D, QR or Micro QR codes (0 = any of them).
QIL_API int QIL_BarcodeGetString(QID imageid, QIL_RECT roi, int nBarcodeType, int nMaxCode, char16_t* strCode)
{
    QilImage* img = qil_get<QilImage>(imageid);
    cv::Rect r;
    if (!img || !qil_roi(img, roi, r)) return Q_ERR_INVALIDPARAM;
    int all = (int)ZXing::BarcodeFormat::LinearCodes | (int)ZXing::BarcodeFormat::QRCode | (int)ZXing::BarcodeFormat::MicroQRCode;
    int want = (nBarcodeType & all) ? (nBarcodeType & all) : all;
    cv::Mat grey = img->Grey()(r).clone();
    ZXing::Result res = qil_read_code(grey, ZXing::BarcodeFormats((ZXing::BarcodeFormat)want));
    if (!res.isValid()) return Q_ERR_NOFINDGRAPH;
    qil_put_str(strCode, nMaxCode, res.text());
    return Q_ERR_SUCCESS;
}

// Text of the whole image, read by tesseract (English), lines separated by "\n", into the caller's
// 256-character buffer; only digits when bOnlyDigit. With nMinSpaceWidth > 0 a space stands between
// two characters of a line exactly where the gap between them is at least that many pixels.
QIL_API int QIL_GetImageString(QID imageid, BOOL bOnlyDigit, int nMinSpaceWidth, char16_t* str)
{
    QilImage* img = qil_get<QilImage>(imageid);
    if (!img || img->w <= 0 || img->h <= 0) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey();
    tesseract::TessBaseAPI api;
    if (api.Init(nullptr, "eng") != 0) return Q_ERR_FAIL;
    api.SetPageSegMode(tesseract::PSM_SINGLE_BLOCK);
    if (bOnlyDigit) api.SetVariable("tessedit_char_whitelist", "0123456789");
    api.SetImage(grey.data, grey.cols, grey.rows, 1, (int)grey.step);
    api.SetSourceResolution(300);
    if (api.Recognize(nullptr) != 0) return Q_ERR_FAIL;
    std::string text;
    tesseract::ResultIterator* it = api.GetIterator();
    if (it)
    {
        int lastRight = -1;
        do
        {
            char* sym = it->GetUTF8Text(tesseract::RIL_SYMBOL);
            if (!sym) continue;
            int l, t, rr, b;
            it->BoundingBox(tesseract::RIL_SYMBOL, &l, &t, &rr, &b);
            if (it->IsAtBeginningOf(tesseract::RIL_TEXTLINE))
            {
                if (!text.empty()) text += "\n";
            }
            else if (nMinSpaceWidth > 0 ? l - lastRight >= nMinSpaceWidth : it->IsAtBeginningOf(tesseract::RIL_WORD))
                text += " ";
            text += sym;
            lastRight = rr;
            delete[] sym;
        } while (it->Next(tesseract::RIL_SYMBOL));
        delete it;
    }
    if (text.empty()) return Q_ERR_NOFINDGRAPH;
    qil_put_str(str, 256, text);
    return Q_ERR_SUCCESS;
}

// Binary mask of the ROI: the object (white on black, or dark on light) set, by Otsu's threshold;
// false when the ROI has too little contrast to hold any object.
static bool qil_object_mask(const cv::Mat& grey, bool bWhiteOnBlack, cv::Mat& mask)
{
    double lo, hi;
    cv::minMaxLoc(grey, &lo, &hi);
    if (hi - lo < 20) return false;
    cv::threshold(grey, mask, 0, 255, (bWhiteOnBlack ? cv::THRESH_BINARY : cv::THRESH_BINARY_INV) | cv::THRESH_OTSU);
    return true;
}

// Centre and diameter of the dominant circle in the ROI: the largest round blob of the object's
// polarity; the centre is the blob's centroid and the diameter that of a disc of the blob's area.
QIL_API int QIL_SearchCircle(QID imageid, QIL_RECT roi, BOOL bWhiteOnBlack, QIL_POINTF* ptCen, double* diameter)
{
    QilImage* img = qil_get<QilImage>(imageid);
    cv::Rect r;
    if (!img || !qil_roi(img, roi, r)) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey()(r).clone(), mask;
    if (!qil_object_mask(grey, bWhiteOnBlack != 0, mask)) return Q_ERR_NOFINDGRAPH;
    std::vector<std::vector<cv::Point>> contours;
    cv::findContours(mask.clone(), contours, cv::RETR_EXTERNAL, cv::CHAIN_APPROX_NONE);
    double bestArea = 0;
    cv::Point2d bestCen;
    for (auto& c : contours)
    {
        if (c.size() < 8) continue;
        cv::Mat blob = cv::Mat::zeros(mask.size(), CV_8U);
        cv::drawContours(blob, std::vector<std::vector<cv::Point>>{ c }, 0, 255, cv::FILLED);
        blob &= mask;
        cv::Moments m = cv::moments(blob, true);
        cv::Point2f ec;
        float er;
        cv::minEnclosingCircle(c, ec, er);
        double perim = cv::arcLength(c, true);
        // round: nearly fills its enclosing circle, and its outline is nearly as short as a circle's
        bool round = m.m00 > 0.8 * CV_PI * (er + 0.5) * (er + 0.5) && 4 * CV_PI * cv::contourArea(c) > 0.7 * perim * perim;
        if (round && m.m00 > bestArea)
        {
            bestArea = m.m00;
            bestCen = cv::Point2d(m.m10 / m.m00, m.m01 / m.m00);
        }
    }
    if (bestArea <= 0) return Q_ERR_NOFINDGRAPH;
    ptCen->x = bestCen.x + r.x;
    ptCen->y = bestCen.y + r.y;
    *diameter = 2 * std::sqrt(bestArea / CV_PI);
    return Q_ERR_SUCCESS;
}

// A synthetic model (nModeltype: QilPatternType Circle 0, Cross 1, Rectangle 2, with dParam1..dParam4
// as the search tool's p1..p4) searched in the ROI by search.cpp's matcher; dParam5 is the minimum
// score (0-100) and nParam1 the most matches wanted (0 = as many as pResults holds). Every match,
// best first, up to nMaxCount; nFindCount gets the number found.
QIL_API int QIL_SearchGeometricObject(QID imageid, QIL_RECT roi, int nModeltype, int nParam1, double dParam1, double dParam2,
                                      double dParam3, double dParam4, double dParam5, int nMaxCount,
                                      CQilSearchResult* pResults, int* nFindCount)
{
    QilImage* img = qil_get<QilImage>(imageid);
    cv::Rect r;
    if (!img || !qil_roi(img, roi, r) || nModeltype < 0 || nModeltype > 2 || nMaxCount <= 0) return Q_ERR_INVALIDPARAM;
    if (!qil_find_geometric) return Q_ERR_INVALIDFUN;
    int maxCount = (nParam1 > 0 && nParam1 < nMaxCount) ? nParam1 : nMaxCount;
    std::vector<CQilSearchResult> found;
    int rel = qil_find_geometric(img->Grey(), r, nModeltype, dParam1, dParam2, dParam3, dParam4, dParam5, maxCount, found);
    *nFindCount = (int)found.size();
    for (int i = 0; i < *nFindCount && i < nMaxCount; ++i) pResults[i] = found[i];
    return rel;
}

// The crossing of a chessboard's lines nearest the ROI centre: the saddle point of the grey levels
// (the strongest within a square's reach, nMaxLineW x nMaxLineH being the longest stretch of the
// lines between two crossings), refined to sub-pixel; the lines' angle in degrees (-45, 45],
// counter-clockwise on screen positive, from the edges around it; and a 0-100 score, how well the square's quarter around the crossing
// matches an ideal chessboard crossing at that angle.
QIL_API int QIL_SearchChessboardLine(QID imageid, QIL_RECT roi, int nMaxLineW, int nMaxLineH,
                                     QIL_POINTF* ptCen, double* fAng, double* dScore)
{
    QilImage* img = qil_get<QilImage>(imageid);
    cv::Rect r;
    if (!img || !qil_roi(img, roi, r) || nMaxLineW < 4 || nMaxLineH < 4) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey(), f;
    double lo, hi;
    cv::minMaxLoc(grey(r), &lo, &hi);
    if (hi - lo < 20) return Q_ERR_NOFINDGRAPH;
    grey.convertTo(f, CV_32F, 1.0 / 255);
    int lineMin = std::min(nMaxLineW, nMaxLineH);
    double sigma = std::min(5.0, std::max(1.0, lineMin / 8.0));
    cv::GaussianBlur(f, f, cv::Size(), sigma);
    cv::Mat xx, yy, xy, resp;
    cv::Sobel(f, xx, CV_32F, 2, 0);
    cv::Sobel(f, yy, CV_32F, 0, 2);
    cv::Sobel(f, xy, CV_32F, 1, 1);
    resp = xy.mul(xy) - xx.mul(yy);   // > 0 at a saddle, the crossing of two dark/light lines
    cv::Mat rr = resp(r);
    double rmax;
    cv::minMaxLoc(rr, nullptr, &rmax);
    if (rmax <= 0) return Q_ERR_NOFINDGRAPH;
    // crossings: local maxima within half a square, strong enough against the strongest
    cv::Mat dil;
    cv::dilate(rr, dil, cv::getStructuringElement(cv::MORPH_RECT, cv::Size(nMaxLineW / 2 | 1, nMaxLineH / 2 | 1)));
    cv::Point2f c0(r.width / 2.0f, r.height / 2.0f), best(-1, -1);
    double bestD = 1e30;
    for (int y = 0; y < rr.rows; ++y)
        for (int x = 0; x < rr.cols; ++x)
        {
            float v = rr.at<float>(y, x);
            if (v < 0.3 * rmax || v < dil.at<float>(y, x)) continue;
            double d = std::hypot(x - c0.x, y - c0.y);
            if (d < bestD) { bestD = d; best = cv::Point2f((float)x, (float)y); }
        }
    if (best.x < 0) return Q_ERR_NOFINDGRAPH;
    std::vector<cv::Point2f> pts{ best + cv::Point2f((float)r.x, (float)r.y) };
    int win = std::max(2, lineMin / 4);
    cv::cornerSubPix(grey, pts, cv::Size(win, win), cv::Size(-1, -1),
                     cv::TermCriteria(cv::TermCriteria::EPS + cv::TermCriteria::COUNT, 40, 0.01));
    cv::Point2f p = pts[0];
    // the lines' angle: the gradients around the crossing point along both lines, 90 degrees apart,
    // so their angle counts four times over
    cv::Mat g;
    grey.convertTo(g, CV_32F);
    cv::Mat gx, gy;
    cv::Scharr(g, gx, CV_32F, 1, 0);
    cv::Scharr(g, gy, CV_32F, 0, 1);
    int hw = nMaxLineW / 2, hh = nMaxLineH / 2;
    cv::Rect angleWin = cv::Rect((int)std::lround(p.x) - hw, (int)std::lround(p.y) - hh, 2 * hw + 1, 2 * hh + 1) & cv::Rect(0, 0, g.cols, g.rows);
    double sc = 0, ss = 0;
    for (int y = angleWin.y; y < angleWin.y + angleWin.height; ++y)
        for (int x = angleWin.x; x < angleWin.x + angleWin.width; ++x)
        {
            double dx = gx.at<float>(y, x), dy = gy.at<float>(y, x), m2 = dx * dx + dy * dy;
            double a = std::atan2(dy, dx);
            sc += m2 * std::cos(4 * a);
            ss += m2 * std::sin(4 * a);
        }
    double ang = std::atan2(ss, sc) / 4;
    // score: normalised correlation with the ideal crossing (sign of u times sign of v in the lines' frame)
    double ca = std::cos(ang), sa = std::sin(ang), sv = 0, svv = 0, st = 0, stt = 0, sxt = 0;
    int n = 0;
    for (int y = angleWin.y; y < angleWin.y + angleWin.height; ++y)
        for (int x = angleWin.x; x < angleWin.x + angleWin.width; ++x)
        {
            double u = (x - p.x) * ca + (y - p.y) * sa, v = -(x - p.x) * sa + (y - p.y) * ca;
            if (std::fabs(u) < 1 || std::fabs(v) < 1) continue;
            double t = (u > 0) == (v > 0) ? 1 : -1, val = g.at<float>(y, x);
            sv += val; svv += val * val; st += t; stt += t * t; sxt += val * t; ++n;
        }
    double cov = sxt - sv * st / n, var = (svv - sv * sv / n) * (stt - st * st / n);
    double ncc = var > 0 ? std::fabs(cov) / std::sqrt(var) : 0;
    double deg = -ang * 180 / CV_PI;   // counter-clockwise on screen positive, as the search tool's angles
    if (deg <= -45) deg += 90;
    ptCen->x = p.x;
    ptCen->y = p.y;
    *fAng = deg;
    *dScore = 100 * ncc;
    return Q_ERR_SUCCESS;
}
