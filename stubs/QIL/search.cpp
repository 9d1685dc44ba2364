// Stand-in for the native imaging library "QIL": its pattern search tool (QIL_CreateSearchTool ...
// QIL_SearchToolGetResultMapRect, called by QilSearchPatternTool.cs) and the synthetic-model search
// qil_find_geometric (qil.h). See qil.h.
//
// The matcher is an edge-direction matcher on an image pyramid (OpenCV imgproc for smoothing, Sobel,
// Canny and pyramids): a model is a set of edge points with their gradient directions, learned from
// the train region (Edge) or from a drawn model (Circle p1 = radius; Cross p1 = width, p2 = height,
// p3 = width of the vertical bar, p4 = height of the horizontal bar; Rectangle p1 = width, p2 = height).
// Score (0-100) = mean cosine between the model's and the image's gradient directions at the model's
// points, rotated and scaled; synthetic models ignore polarity. Angles are in degrees, counter-clockwise
// on screen positive (y down), as QilSearchPatternTool documents the origin axis angle.
// A result's origin is where the train origin lands in the input image; MapPt/MapRect take points of
// the train image (or, for a synthetic model, of the frame whose model centre is ptBase).
#include "qil.h"
#include <algorithm>
#include <chrono>
#include <cmath>

namespace
{

struct MPt { float x, y, gx, gy; };
struct Level { std::vector<MPt> pts; double radius = 0; };
struct Model
{
    std::vector<Level> lv;
    bool anyPolarity = false;
    cv::Point2d centre;                              // model centre, level-0 coordinates of its source
    std::vector<std::vector<cv::Point2f>> curves;    // edge curves, source coordinates
};

struct SearchParam
{
    int maxCount = 1;
    double minAng = -180, maxAng = 180, minScale = 100, maxScale = 100, minScore = 60;
    int speed = 1, accuracy = 1, timeoutMs = 3000;
    int smoothness = 50, gapContinuty = 3, gapDis = 50;
};

// visual counter-clockwise rotation by a (radians) in image coordinates (y down)
inline cv::Point2d Rot(double x, double y, double c, double s) { return cv::Point2d(x * c + y * s, -x * s + y * c); }

double Sigma(const SearchParam& p) { return std::max(0, p.smoothness) / 50.0; }

cv::Point2d ToLevel(cv::Point2d p, int l)
{
    double f = 1 << l;
    return cv::Point2d((p.x + 0.5) / f - 0.5, (p.y + 0.5) / f - 0.5);
}

void Pyramid(const cv::Mat& grey, int levels, std::vector<cv::Mat>& pyr)
{
    pyr.assign(1, grey);
    for (int l = 1; l < levels; ++l)
    {
        cv::Mat d;
        cv::pyrDown(pyr.back(), d);
        pyr.push_back(d);
    }
}

// gradient of the smoothed image (grey levels a pixel)
void RawGradient(const cv::Mat& grey, double sigma, cv::Mat& gx, cv::Mat& gy)
{
    cv::Mat s = grey;
    if (sigma > 0.05) cv::GaussianBlur(grey, s, cv::Size(), sigma);
    cv::Sobel(s, gx, CV_32F, 1, 0, 3, 1.0 / 8);
    cv::Sobel(s, gy, CV_32F, 0, 1, 3, 1.0 / 8);
}

// unit gradient directions (0 where the gradient is weaker than thr grey levels a pixel); with band,
// also 0 off an edge's core: below half the strongest gradient within 2 pixels, so that a model point
// scores only near an edge, not anywhere on its blurred flank; rx, ry, when given, get the gradients themselves
void UnitGradient(const cv::Mat& grey, double sigma, float thr, cv::Mat& gx, cv::Mat& gy, bool band = false, cv::Mat* rx = nullptr, cv::Mat* ry = nullptr)
{
    RawGradient(grey, sigma, gx, gy);
    if (rx) { *rx = gx.clone(); *ry = gy.clone(); }
    cv::Mat mag, near;
    cv::magnitude(gx, gy, mag);
    if (band) cv::dilate(mag, near, cv::Mat::ones(5, 5, CV_8U));
    for (int y = 0; y < gx.rows; ++y)
    {
        float* px = gx.ptr<float>(y);
        float* py = gy.ptr<float>(y);
        const float* pm = mag.ptr<float>(y);
        for (int x = 0; x < gx.cols; ++x)
        {
            float m = pm[x];
            if (m < thr || (band && m < 0.5f * near.at<float>(y, x))) px[x] = py[x] = 0;
            else { px[x] /= m; py[x] /= m; }
        }
    }
}

// edge pixels of a grey image inside mask: Canny after smoothing, short pieces (< minLen pixels) dropped
cv::Mat EdgeMap(const cv::Mat& grey, const cv::Mat& mask, const SearchParam& p)
{
    cv::Mat s = grey, e;
    double sg = Sigma(p);
    if (sg > 0.05) cv::GaussianBlur(grey, s, cv::Size(), sg);
    double hi = 2.0 * std::max(0, p.gapDis) + 10;
    cv::Canny(s, e, hi / 2, hi, 3, false);
    if (!mask.empty()) e &= mask;
    if (p.gapContinuty > 1)
    {
        cv::Mat lab, stats, cen;
        int n = cv::connectedComponentsWithStats(e, lab, stats, cen, 8, CV_32S);
        for (int y = 0; y < e.rows; ++y)
            for (int x = 0; x < e.cols; ++x)
            {
                int k = lab.at<int>(y, x);
                if (k > 0 && k < n && stats.at<int>(k, cv::CC_STAT_AREA) < p.gapContinuty) e.at<uint8_t>(y, x) = 0;
            }
    }
    return e;
}

// the edge pixels of an edge map as ordered curves (8-connected chains)
std::vector<std::vector<cv::Point2f>> TraceCurves(const cv::Mat& edges)
{
    std::vector<std::vector<cv::Point2f>> out;
    cv::Mat left = edges.clone();
    auto neighbours = [&](int x, int y) {
        int n = 0;
        for (int dy = -1; dy <= 1; ++dy)
            for (int dx = -1; dx <= 1; ++dx)
            {
                int u = x + dx, v = y + dy;
                if ((dx || dy) && u >= 0 && v >= 0 && u < left.cols && v < left.rows && left.at<uint8_t>(v, u)) ++n;
            }
        return n;
    };
    static const int order[8][2] = { {1, 0}, {0, 1}, {-1, 0}, {0, -1}, {1, 1}, {-1, 1}, {-1, -1}, {1, -1} };
    for (int pass = 0; pass < 2; ++pass)
        for (int y = 0; y < left.rows; ++y)
            for (int x = 0; x < left.cols; ++x)
            {
                if (!left.at<uint8_t>(y, x) || (pass == 0 && neighbours(x, y) > 1)) continue;
                std::vector<cv::Point2f> c;
                int cx = x, cy = y;
                for (;;)
                {
                    c.push_back(cv::Point2f((float)cx, (float)cy));
                    left.at<uint8_t>(cy, cx) = 0;
                    bool moved = false;
                    for (auto& o : order)
                    {
                        int u = cx + o[0], v = cy + o[1];
                        if (u >= 0 && v >= 0 && u < left.cols && v < left.rows && left.at<uint8_t>(v, u))
                        {
                            cx = u; cy = v; moved = true;
                            break;
                        }
                    }
                    if (!moved) break;
                }
                if (c.size() >= 2) out.push_back(c);
            }
    return out;
}

// model levels from level-0 edge points; directions from the source image pyramid, or, without one,
// from the curves' normals (then polarity is ignored)
bool BuildModel(const cv::Mat& srcGrey, const std::vector<std::vector<cv::Point2f>>& curves, cv::Point2d centre,
                const SearchParam& p, bool anyPolarity, Model& m)
{
    std::vector<cv::Point2f> pts, nrm;
    for (auto& c : curves)
        for (size_t i = 0; i < c.size(); ++i)
        {
            cv::Point2f a = c[i > 0 ? i - 1 : i], b = c[i + 1 < c.size() ? i + 1 : i];
            cv::Point2f t = b - a;
            float n = std::sqrt(t.x * t.x + t.y * t.y);
            pts.push_back(c[i]);
            nrm.push_back(n > 0 ? cv::Point2f(-t.y / n, t.x / n) : cv::Point2f(0, 0));
        }
    if (pts.size() < 4) return false;
    m = Model();
    m.anyPolarity = anyPolarity || srcGrey.empty();
    m.centre = centre;
    m.curves = curves;
    std::vector<cv::Mat> pyr;
    if (!srcGrey.empty()) Pyramid(srcGrey, 4, pyr);
    for (int l = 0; l < 4; ++l)
    {
        cv::Mat gx, gy;
        if (!srcGrey.empty()) UnitGradient(pyr[l], Sigma(p), 1, gx, gy);
        cv::Point2d cl = ToLevel(centre, l);
        Level lv;
        std::map<std::pair<int, int>, bool> seen;
        for (size_t i = 0; i < pts.size(); ++i)
        {
            cv::Point2d q = ToLevel(pts[i], l);
            int qx = (int)std::lround(q.x), qy = (int)std::lround(q.y);
            if (seen.count({ qx, qy })) continue;
            seen[{ qx, qy }] = true;
            MPt mp;
            mp.x = (float)(qx - cl.x);
            mp.y = (float)(qy - cl.y);
            if (!srcGrey.empty())
            {
                if (qx < 0 || qy < 0 || qx >= gx.cols || qy >= gx.rows) continue;
                mp.gx = gx.at<float>(qy, qx);
                mp.gy = gy.at<float>(qy, qx);
                if (mp.gx == 0 && mp.gy == 0) continue;
            }
            else
            {
                mp.gx = nrm[i].x;
                mp.gy = nrm[i].y;
                if (mp.gx == 0 && mp.gy == 0) continue;
            }
            lv.pts.push_back(mp);
        }
        for (auto& q : lv.pts) lv.radius = std::max(lv.radius, (double)std::sqrt(q.x * q.x + q.y * q.y));
        if (l > 0 && (lv.pts.size() < 12 || lv.radius < 6)) break;
        if (lv.pts.size() < 4) return false;
        // points spread evenly through the list, so a partial sum speaks for the whole
        std::vector<MPt> mixed;
        size_t n = lv.pts.size(), step = 1;
        while (step * step < n) ++step;
        for (size_t s = 0; s < step; ++s)
            for (size_t i = s; i < n; i += step) mixed.push_back(lv.pts[i]);
        lv.pts.swap(mixed);
        m.lv.push_back(lv);
    }
    return !m.lv.empty();
}

// drawn models: Circle 0, Cross 1, Rectangle 2 (white on black, centred), as curves
bool DrawModel(int type, double p1, double p2, double p3, double p4, const SearchParam& prm, Model& m)
{
    double w = type == 0 ? 2 * p1 : p1, h = type == 0 ? 2 * p1 : p2, a = p3 / 2, b = p4 / 2;
    if ((type == 0 && p1 < 2) || (type == 1 && (w < 4 || h < 4 || p3 <= 0 || p4 <= 0)) || (type == 2 && (w < 4 || h < 4)) || type < 0 || type > 2)
        return false;
    auto inside = [&](double x, double y) {
        if (type == 0) return x * x + y * y <= p1 * p1;
        if (type == 1) return (std::fabs(x) <= w / 2 && std::fabs(y) <= b) || (std::fabs(x) <= a && std::fabs(y) <= h / 2);
        return std::fabs(x) <= w / 2 && std::fabs(y) <= h / 2;
    };
    // the shape's cover of each pixel, 8 x 8 samples a pixel (pixel centres at integers)
    int pad = 8;
    cv::Mat img = cv::Mat::zeros((int)std::ceil(h) + 2 * pad, (int)std::ceil(w) + 2 * pad, CV_8UC1);
    cv::Point2d c((img.cols - 1) / 2.0, (img.rows - 1) / 2.0);
    for (int y = 0; y < img.rows; ++y)
        for (int x = 0; x < img.cols; ++x)
        {
            int n = 0;
            for (int k = 0; k < 64; ++k) n += inside(x - c.x - 0.5 + (k % 8 + 0.5) / 8, y - c.y - 0.5 + (k / 8 + 0.5) / 8) ? 1 : 0;
            img.at<uint8_t>(y, x) = (uint8_t)std::lround(n * 255.0 / 64);
        }
    SearchParam p = prm;
    p.gapDis = 50;
    p.gapContinuty = 3;
    p.smoothness = 50;
    auto curves = TraceCurves(EdgeMap(img, cv::Mat(), p));
    if (!BuildModel(img, curves, c, p, true, m)) return false;
    for (auto& curve : m.curves)
        for (auto& q : curve) q -= cv::Point2f((float)c.x, (float)c.y);   // curves relative to the centre
    m.centre = cv::Point2d(0, 0);
    return true;
}

struct Found { double x, y, ang, scale, score; };

// the search image at one level: unit gradients inside the ROI, zero elsewhere, with a zero border
struct SearchLevel
{
    cv::Mat gx, gy;   // unit gradients, padded
    cv::Mat rx, ry;   // gradients (grey levels a pixel), padded: where an edge is strongest, for the fine fit
    int pad = 0;
    cv::Rect roi;     // in level coordinates
};

SearchLevel MakeSearchLevel(const cv::Mat& lvImg, cv::Rect roi, int pad, double sigma)
{
    SearchLevel s;
    s.pad = pad;
    s.roi = roi & cv::Rect(0, 0, lvImg.cols, lvImg.rows);
    cv::Mat rx, ry, gx, gy;
    UnitGradient(lvImg, sigma, 1, gx, gy, true, &rx, &ry);
    cv::Mat* src[4] = { &gx, &gy, &rx, &ry };
    cv::Mat* dst[4] = { &s.gx, &s.gy, &s.rx, &s.ry };
    for (int i = 0; i < 4; ++i)
    {
        *dst[i] = cv::Mat::zeros(s.roi.height + 2 * pad, s.roi.width + 2 * pad, CV_32F);
        if (s.roi.area() > 0) (*src[i])(s.roi).copyTo((*dst[i])(cv::Rect(pad, pad, s.roi.width, s.roi.height)));
    }
    return s;
}

struct Pose
{
    std::vector<int> off;
    std::vector<float> rx, ry;
};

Pose MakePose(const Level& lv, int stride, double angDeg, double scale)
{
    Pose ps;
    double a = angDeg * CV_PI / 180, c = std::cos(a), s = std::sin(a);
    for (auto& q : lv.pts)
    {
        cv::Point2d o = Rot(q.x * scale, q.y * scale, c, s);
        cv::Point2d g = Rot(q.gx, q.gy, c, s);
        ps.off.push_back((int)std::lround(o.y) * stride + (int)std::lround(o.x));
        ps.rx.push_back((float)g.x);
        ps.ry.push_back((float)g.y);
    }
    return ps;
}

// score at an integer position of the padded buffer; -1 when it can't reach minS (greediness g: 1 = exact)
float ScoreAt(const SearchLevel& s, const Pose& ps, int bx, int by, bool anyPol, float minS, float g)
{
    const float* gx = s.gx.ptr<float>(0);
    const float* gy = s.gy.ptr<float>(0);
    int stride = s.gx.cols, n = (int)ps.off.size();
    int base = by * stride + bx;
    float sum = 0, f = (1 - g * minS) / std::max(1e-6f, 1 - minS);
    for (int i = 0; i < n; ++i)
    {
        int k = base + ps.off[i];
        float d = gx[k] * ps.rx[i] + gy[k] * ps.ry[i];
        sum += anyPol ? std::fabs(d) : d;
        float j = (float)(i + 1);
        if (sum < std::min(minS * n - n + f * j, minS * j) - 1e-4f) return -1;
    }
    return sum / n;
}

// score with sub-pixel position (bilinear), used at level 0: the mean cosine (raw = false), or the mean
// gradient along the model's directions (raw = true), which peaks where the edges are strongest
double ScoreSub(const SearchLevel& s, const Level& lv, double bx, double by, double angDeg, double scale, bool anyPol, bool raw = false)
{
    const cv::Mat& mx = raw ? s.rx : s.gx;
    const cv::Mat& my = raw ? s.ry : s.gy;
    double a = angDeg * CV_PI / 180, c = std::cos(a), sn = std::sin(a), sum = 0;
    int W = s.gx.cols, H = s.gx.rows;
    for (auto& q : lv.pts)
    {
        cv::Point2d o = Rot(q.x * scale, q.y * scale, c, sn);
        cv::Point2d g = Rot(q.gx, q.gy, c, sn);
        double x = bx + o.x, y = by + o.y;
        int x0 = (int)std::floor(x), y0 = (int)std::floor(y);
        if (x0 < 0 || y0 < 0 || x0 + 1 >= W || y0 + 1 >= H) continue;
        double fx = x - x0, fy = y - y0;
        auto bil = [&](const cv::Mat& m) {
            return (1 - fy) * ((1 - fx) * m.at<float>(y0, x0) + fx * m.at<float>(y0, x0 + 1)) +
                   fy * ((1 - fx) * m.at<float>(y0 + 1, x0) + fx * m.at<float>(y0 + 1, x0 + 1));
        };
        double d = bil(mx) * g.x + bil(my) * g.y;
        sum += anyPol ? std::fabs(d) : d;
    }
    return sum / lv.pts.size();
}

std::vector<double> Steps(double lo, double hi, double step)
{
    std::vector<double> v;
    if (hi < lo) std::swap(lo, hi);
    if (hi - lo < 1e-9 || step <= 0) { v.push_back(lo); return v; }
    int n = (int)std::ceil((hi - lo) / step);
    for (int i = 0; i <= n; ++i) v.push_back(lo + (hi - lo) * i / n);
    return v;
}

double Parabola(double a, double b, double c)   // offset of the peak of samples at -1, 0, 1
{
    double d = a - 2 * b + c;
    if (d >= 0) return 0;
    return std::max(-1.0, std::min(1.0, (a - c) / d));
}

// every match of the model in roi of grey, best first; centres in image coordinates
std::vector<Found> Search(const Model& m, const cv::Mat& grey, cv::Rect roi, const SearchParam& p, bool rotationFree)
{
    auto t0 = std::chrono::steady_clock::now();
    std::vector<Found> res;
    roi &= cv::Rect(0, 0, grey.cols, grey.rows);
    if (roi.area() <= 0 || m.lv.empty()) return res;
    double minS = std::max(0.0, std::min(100.0, p.minScore)) / 100;
    double sLo = std::max(0.05, std::min(p.minScale, p.maxScale) / 100), sHi = std::max(0.05, std::max(p.minScale, p.maxScale) / 100);
    double aLo = std::min(p.minAng, p.maxAng), aHi = std::max(p.minAng, p.maxAng);
    if (rotationFree) aLo = aHi = 0;
    int top = (int)m.lv.size() - 1;
    while (top > 0 && ((roi.width >> top) < 4 || (roi.height >> top) < 4)) --top;
    std::vector<cv::Mat> pyr;
    Pyramid(grey, top + 1, pyr);
    std::vector<SearchLevel> sl(top + 1);
    for (int l = 0; l <= top; ++l)
    {
        cv::Point2d a = ToLevel(cv::Point2d(roi.x, roi.y), l), b = ToLevel(cv::Point2d(roi.x + roi.width, roi.y + roi.height), l);
        cv::Rect r((int)std::floor(a.x), (int)std::floor(a.y), 0, 0);
        r.width = (int)std::ceil(b.x) - r.x;
        r.height = (int)std::ceil(b.y) - r.y;
        sl[l] = MakeSearchLevel(pyr[l], r, (int)std::ceil(m.lv[l].radius * sHi) + 3, Sigma(p));
    }
    auto angStep = [&](int l) { return std::min(10.0, std::atan(1.0 / std::max(1.0, m.lv[l].radius)) * 180 / CV_PI); };
    auto sclStep = [&](int l) { return 1.0 / std::max(2.0, m.lv[l].radius); };
    bool timedOut = false;
    auto late = [&]() {
        if (p.timeoutMs <= 0) return false;
        double ms = std::chrono::duration<double, std::milli>(std::chrono::steady_clock::now() - t0).count();
        return timedOut = timedOut || ms > p.timeoutMs;
    };

    // top level: every position of the ROI, every angle and scale; the best pose per position
    const SearchLevel& ts = sl[top];
    const Level& tl = m.lv[top];
    float minTop = (float)(top > 0 ? minS * 0.7 : minS * 0.95);
    float greedy = p.speed <= 0 ? 1.0f : (float)std::min(0.95, 0.5 + 0.15 * std::min(p.speed, 3));
    cv::Mat best(ts.roi.height, ts.roi.width, CV_32F, cv::Scalar(-1)), bestA(best.size(), CV_64F), bestS(best.size(), CV_64F);
    for (double a : Steps(aLo, aHi, angStep(top)))
    {
        for (double s : Steps(sLo, sHi, sclStep(top)))
        {
            Pose ps = MakePose(tl, ts.gx.cols, a, s);
            for (int y = 0; y < ts.roi.height; ++y)
                for (int x = 0; x < ts.roi.width; ++x)
                {
                    float v = ScoreAt(ts, ps, x + ts.pad, y + ts.pad, m.anyPolarity, minTop, greedy);
                    if (v > best.at<float>(y, x)) { best.at<float>(y, x) = v; bestA.at<double>(y, x) = a; bestS.at<double>(y, x) = s; }
                }
            if (late()) break;
        }
        if (timedOut) break;
    }
    std::vector<Found> cand;
    for (int y = 0; y < best.rows; ++y)
        for (int x = 0; x < best.cols; ++x)
        {
            float v = best.at<float>(y, x);
            if (v < minTop) continue;
            bool peak = true;
            for (int dy = -1; dy <= 1 && peak; ++dy)
                for (int dx = -1; dx <= 1 && peak; ++dx)
                {
                    int u = x + dx, w = y + dy;
                    if ((dx || dy) && u >= 0 && w >= 0 && u < best.cols && w < best.rows)
                    {
                        float o = best.at<float>(w, u);
                        if (o > v || (o == v && (dy < 0 || (dy == 0 && dx < 0)))) peak = false;
                    }
                }
            if (peak) cand.push_back({ (double)x, (double)y, bestA.at<double>(y, x), bestS.at<double>(y, x), v });
        }
    std::sort(cand.begin(), cand.end(), [](const Found& a, const Found& b) { return a.score > b.score; });
    std::vector<Found> keep;
    double nms = std::max(2.0, 0.5 * tl.radius * sLo);
    size_t limit = (size_t)std::max(1, p.maxCount) * 4 + 16;
    for (auto& c : cand)
    {
        bool near = false;
        for (auto& k : keep) near = near || std::hypot(k.x - c.x, k.y - c.y) < nms;
        if (!near) keep.push_back(c);
        if (keep.size() >= limit) break;
    }

    // down the pyramid: a small neighbourhood of position, angle and scale at each level; at level 0 the
    // pose where the edges are strongest (the cosine alone is flat across an edge's width)
    for (auto& c : keep)
    {
        double aPrev = angStep(top), sPrev = sclStep(top);
        for (int l = top - 1; l >= 0; --l)
        {
            const SearchLevel& s = sl[l];
            // position in level-l ROI coordinates
            double cx = (c.x + sl[l + 1].roi.x + 0.5) * 2 - 0.5 - s.roi.x, cy = (c.y + sl[l + 1].roi.y + 0.5) * 2 - 0.5 - s.roi.y;
            int ix = (int)std::lround(cx), iy = (int)std::lround(cy);
            Found b = c;
            b.score = -1e30;
            std::vector<double> as = rotationFree ? std::vector<double>{ 0.0 } : Steps(std::max(aLo, c.ang - aPrev), std::min(aHi, c.ang + aPrev), angStep(l));
            std::vector<double> ss = Steps(std::max(sLo, c.scale - sPrev), std::min(sHi, c.scale + sPrev), sclStep(l));
            for (double a : as)
                for (double sc : ss)
                {
                    Pose ps = MakePose(m.lv[l], s.gx.cols, a, sc);
                    for (int dy = -2; dy <= 2; ++dy)
                        for (int dx = -2; dx <= 2; ++dx)
                        {
                            int x = ix + dx, y = iy + dy;
                            if (x < 0 || y < 0 || x >= s.roi.width || y >= s.roi.height) continue;
                            double v = l > 0 ? ScoreAt(s, ps, x + s.pad, y + s.pad, m.anyPolarity, (float)std::max(0.0, b.score), 1.0f)
                                             : ScoreSub(s, m.lv[0], x + s.pad, y + s.pad, a, sc, m.anyPolarity, true);
                            if (v > b.score) { b.score = v; b.x = x; b.y = y; b.ang = a; b.scale = sc; }
                        }
                }
            c = b;
            aPrev = angStep(l);
            sPrev = sclStep(l);
            if (c.score < 0 && l > 0) break;
        }
        if (c.score < 0 && top > 0) continue;
        // level 0: sub-pixel position, angle and scale, each by a parabola through the edge strength
        const SearchLevel& s0 = sl[0];
        double bx = c.x + s0.pad, by = c.y + s0.pad;
        if (p.accuracy > 0)
        {
            double da = rotationFree ? 0 : angStep(0), ds = sHi > sLo ? sclStep(0) : 0;
            auto f = [&](double x, double y, double a, double sc) { return ScoreSub(s0, m.lv[0], x, y, a, sc, m.anyPolarity, true); };
            double x0 = bx, y0 = by, a0 = c.ang, scale0 = c.scale;
            for (int round = 0; round < 3; ++round)
            {
                bx = x0 + 0.5 * Parabola(f(x0 - 1, by, c.ang, c.scale), f(x0, by, c.ang, c.scale), f(x0 + 1, by, c.ang, c.scale));
                by = y0 + 0.5 * Parabola(f(bx, y0 - 1, c.ang, c.scale), f(bx, y0, c.ang, c.scale), f(bx, y0 + 1, c.ang, c.scale));
                if (da > 0)
                    c.ang = std::max(aLo, std::min(aHi, a0 + 0.5 * da * Parabola(f(bx, by, a0 - da, c.scale), f(bx, by, a0, c.scale), f(bx, by, a0 + da, c.scale))));
                if (ds > 0)
                    c.scale = std::max(sLo, std::min(sHi, scale0 + 0.5 * ds * Parabola(f(bx, by, c.ang, scale0 - ds), f(bx, by, c.ang, scale0), f(bx, by, c.ang, scale0 + ds))));
            }
        }
        c.score = ScoreSub(s0, m.lv[0], bx, by, c.ang, c.scale, m.anyPolarity);
        c.x = bx - s0.pad + s0.roi.x;
        c.y = by - s0.pad + s0.roi.y;
        if (c.score >= minS - 1e-9) res.push_back(c);
    }
    std::sort(res.begin(), res.end(), [](const Found& a, const Found& b) { return a.score > b.score; });
    std::vector<Found> out;
    double nms0 = std::max(2.0, 0.5 * m.lv[0].radius * sLo);
    for (auto& r : res)
    {
        bool near = false;
        for (auto& o : out) near = near || std::hypot(o.x - r.x, o.y - r.y) < nms0;
        if (!near) out.push_back(r);
        if ((int)out.size() >= std::max(1, p.maxCount)) break;
    }
    for (auto& o : out) o.score *= 100;
    return out;
}

// ---- the search tool
struct SearchTool
{
    SearchParam prm;
    QID trainImage = 0, inputImage = 0, contour = 0;
    QIL_RECTF trainRect{ 0, 0, 0, 0 };
    double trainAng = 0;
    bool originSet = false;
    QIL_POINTF origin{ 0, 0 };
    double axisX = 0, axisY = 0, axisAng = 0;
    QIL_RECTF searchRect{ 0, 0, 0, 0 };
    int patternType = 10;
    QIL_POINTF ptBase{ 0, 0 };
    double p1 = 0, p2 = 0, p3 = 0, p4 = 0;
    bool trained = false;
    Model model;
    cv::Point2d ref;   // the point of the pattern frame reported as a result's origin
    std::vector<CQilSearchResult> results;
};

SearchTool* Tool(QID id) { return qil_get<SearchTool>(id); }

QIL_POINTF Origin(SearchTool* t)
{
    if (t->originSet) return t->origin;
    return QIL_POINTF{ t->trainRect.x + t->trainRect.w / 2, t->trainRect.y + t->trainRect.h / 2 };
}

// the train region (the rotated rect, straightened) cut out of an image
cv::Mat AffineCut(const cv::Mat& src, QIL_RECTF r, double angDeg)
{
    double a = angDeg * CV_PI / 180, c = std::cos(a), s = std::sin(a);
    double cx = r.x + r.w / 2, cy = r.y + r.h / 2;
    // output (u,v) -> input centre + Rot((u - w/2, v - h/2))
    cv::Mat M = (cv::Mat_<double>(2, 3) << c, s, cx - c * r.w / 2 - s * r.h / 2 + c * 0.5 + s * 0.5 - 0.5,
                                          -s, c, cy + s * r.w / 2 - c * r.h / 2 - s * 0.5 + c * 0.5 - 0.5);
    cv::Mat out;
    cv::warpAffine(src, out, M, cv::Size(std::max(1, (int)std::lround(r.w)), std::max(1, (int)std::lround(r.h))),
                   cv::INTER_LINEAR | cv::WARP_INVERSE_MAP, cv::BORDER_REPLICATE);
    return out;
}

cv::Mat RegionMask(cv::Size size, QIL_RECTF r, double angDeg)
{
    cv::Mat mask = cv::Mat::zeros(size, CV_8UC1);
    double a = angDeg * CV_PI / 180, c = std::cos(a), s = std::sin(a);
    double cx = r.x + r.w / 2, cy = r.y + r.h / 2;
    std::vector<cv::Point> pp;
    for (auto k : { cv::Point2d(-r.w / 2, -r.h / 2), cv::Point2d(r.w / 2, -r.h / 2), cv::Point2d(r.w / 2, r.h / 2), cv::Point2d(-r.w / 2, r.h / 2) })
    {
        cv::Point2d q = Rot(k.x, k.y, c, s);
        pp.push_back(cv::Point((int)std::lround((cx + q.x - 0.5) * 16), (int)std::lround((cy + q.y - 0.5) * 16)));
    }
    cv::fillPoly(mask, std::vector<std::vector<cv::Point>>{ pp }, cv::Scalar(255), cv::LINE_8, 4);
    return mask;
}

void SetContour(SearchTool* t, const std::vector<std::vector<cv::Point2f>>& curves, cv::Point2f offset)
{
    auto c = std::make_shared<QilContour>();
    c->clr = 0x00FF00;
    for (auto& cu : curves)
    {
        QilCurve q;
        q.clr = c->clr;
        for (auto& p : cu) q.pts.push_back(QIL_POINTF{ p.x - offset.x, p.y - offset.y });
        c->curves.push_back(q);
    }
    if (t->contour) qil_free<QilContour>(t->contour);
    t->contour = qil_add(c);
}

// map a point of the pattern frame through result r
QIL_POINTF MapPt(SearchTool* t, const CQilSearchResult& r, QIL_POINTF p)
{
    double a = r.fAngle * CV_PI / 180;
    cv::Point2d d = Rot((p.x - t->ref.x) * r.fScale, (p.y - t->ref.y) * r.fScale, std::cos(a), std::sin(a));
    return QIL_POINTF{ r.fOriginX + d.x, r.fOriginY + d.y };
}
}

// ---- synthetic models, for the recognition helper QIL_SearchGeometricObject
int qil_find_geometric(const cv::Mat& grey, cv::Rect roi, int type, double p1, double p2, double p3, double p4,
                       double minScore, int maxCount, std::vector<CQilSearchResult>& out)
{
    out.clear();
    SearchParam p;
    p.minScore = minScore;
    p.maxCount = maxCount;
    p.minAng = -90;
    p.maxAng = 90;
    p.timeoutMs = 0;
    Model m;
    if (!DrawModel(type, p1, p2, p3, p4, p, m)) return Q_ERR_INVALIDPARAM;
    for (auto& f : Search(m, grey, roi, p, type == 0))
        out.push_back(CQilSearchResult{ f.score, f.ang, f.scale, f.x, f.y });
    return out.empty() ? Q_ERR_NOFINDGRAPH : Q_ERR_SUCCESS;
}

QIL_API int QIL_CreateSearchTool(QID* id)
{
    *id = qil_add(std::make_shared<SearchTool>());
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeSearchTool(QID id)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    if (t->trainImage) qil_free<QilImage>(t->trainImage);
    if (t->inputImage) qil_free<QilImage>(t->inputImage);
    if (t->contour) qil_free<QilContour>(t->contour);
    qil_free<SearchTool>(id);
    return Q_ERR_SUCCESS;
}

// the tool keeps its own copy of the images it is given
static int KeepImage(QID& slot, QID image)
{
    if (slot) qil_free<QilImage>(slot);
    slot = 0;
    if (!image) return Q_ERR_SUCCESS;
    QilImage* img = qil_get<QilImage>(image);
    if (!img) return Q_ERR_INVALIDPARAM;
    slot = qil_new_image(*img);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolSetInputImage(QID id, QID image)
{
    SearchTool* t = Tool(id);
    return t ? KeepImage(t->inputImage, image) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_SearchToolSetTrainImage(QID id, QID image)
{
    SearchTool* t = Tool(id);
    return t ? KeepImage(t->trainImage, image) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_SearchToolGetInputImage(QID id, QID* image)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *image = t->inputImage;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetTrainImage(QID id, QID* image)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *image = t->trainImage;
    return Q_ERR_SUCCESS;
}

// a new image of the train region, straightened when the region is rotated
QIL_API int QIL_SearchToolGetTrainRegionImage(QID id, QID* image)
{
    SearchTool* t = Tool(id);
    QilImage* img = t ? qil_get<QilImage>(t->trainImage) : nullptr;
    if (!img || t->trainRect.w < 1 || t->trainRect.h < 1) return Q_ERR_INVALIDPARAM;
    QilImage out;
    out.FromMat(AffineCut(img->Mat(), t->trainRect, t->trainAng));
    *image = qil_new_image(out);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolSetTrainRect(QID id, QIL_RECTF r)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->trainRect = r;
    t->trainAng = 0;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetTrainRect(QID id, QIL_RECTF* r)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *r = t->trainRect;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolSetTrainRectAffine(QID id, QIL_RECTF r, double ang)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->trainRect = r;
    t->trainAng = ang;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetTrainRectAffine(QID id, QIL_RECTF* r, double* ang)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *r = t->trainRect;
    *ang = t->trainAng;
    return Q_ERR_SUCCESS;
}

// the part of the image the trained model really covers (bounding box of its edges), else the
// train rect clipped to the train image
QIL_API int QIL_SearchToolGetTrainRealRect(QID id, QIL_RECTF* r)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    if (t->trained && t->patternType == 10 && !t->model.curves.empty())
    {
        float x0 = 1e30f, y0 = 1e30f, x1 = -1e30f, y1 = -1e30f;
        for (auto& c : t->model.curves)
            for (auto& p : c) { x0 = std::min(x0, p.x); y0 = std::min(y0, p.y); x1 = std::max(x1, p.x); y1 = std::max(y1, p.y); }
        *r = QIL_RECTF{ x0, y0, x1 - x0 + 1, y1 - y0 + 1 };
        return Q_ERR_SUCCESS;
    }
    QilImage* img = qil_get<QilImage>(t->trainImage);
    double x0 = t->trainRect.x, y0 = t->trainRect.y, x1 = x0 + t->trainRect.w, y1 = y0 + t->trainRect.h;
    if (img) { x0 = std::max(0.0, x0); y0 = std::max(0.0, y0); x1 = std::min((double)img->w, x1); y1 = std::min((double)img->h, y1); }
    *r = QIL_RECTF{ x0, y0, std::max(0.0, x1 - x0), std::max(0.0, y1 - y0) };
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolSetTrainOrigin(QID id, QIL_POINTF pt, double fX, double fY, double fAng)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->originSet = true;
    t->origin = pt;
    t->axisX = fX;
    t->axisY = fY;
    t->axisAng = fAng;
    if (t->trained && t->patternType == 10) t->ref = cv::Point2d(pt.x, pt.y);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetTrainOrigin(QID id, QIL_POINTF* pt, double* fX, double* fY, double* fAng)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *pt = Origin(t);
    *fX = t->originSet ? t->axisX : t->trainRect.w / 2;
    *fY = t->originSet ? t->axisY : t->trainRect.h / 2;
    *fAng = t->originSet ? t->axisAng : 0;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolSetSearchRect(QID id, QIL_RECTF r)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->searchRect = r;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetSearchRect(QID id, QIL_RECTF* r)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *r = t->searchRect;
    return Q_ERR_SUCCESS;
}

// ---- parameters: Param (8), Param2 (+ timeout), Param3 (+ smoothness, gap continuity), Param4 (+ gap distance)
static int SetP(QID id, int n, double a0, double a1, double s0, double s1, double sc, int sp, int ac, const int* to, const int* sm, const int* gc, const int* gd)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    SearchParam& p = t->prm;
    p.maxCount = n; p.minAng = a0; p.maxAng = a1; p.minScale = s0; p.maxScale = s1; p.minScore = sc;
    p.speed = sp; p.accuracy = ac;
    if (to) p.timeoutMs = *to;
    if (sm) p.smoothness = *sm;
    if (gc) p.gapContinuty = *gc;
    if (gd) p.gapDis = *gd;
    return Q_ERR_SUCCESS;
}

static int GetP(QID id, int* n, double* a0, double* a1, double* s0, double* s1, double* sc, int* sp, int* ac, int* to, int* sm, int* gc, int* gd)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    const SearchParam& p = t->prm;
    *n = p.maxCount; *a0 = p.minAng; *a1 = p.maxAng; *s0 = p.minScale; *s1 = p.maxScale; *sc = p.minScore;
    *sp = p.speed; *ac = p.accuracy;
    if (to) *to = p.timeoutMs;
    if (sm) *sm = p.smoothness;
    if (gc) *gc = p.gapContinuty;
    if (gd) *gd = p.gapDis;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolSetParam(QID id, int n, double a0, double a1, double s0, double s1, double sc, int sp, int ac)
{
    return SetP(id, n, a0, a1, s0, s1, sc, sp, ac, nullptr, nullptr, nullptr, nullptr);
}

QIL_API int QIL_SearchToolSetParam2(QID id, int n, double a0, double a1, double s0, double s1, double sc, int sp, int ac, int to)
{
    return SetP(id, n, a0, a1, s0, s1, sc, sp, ac, &to, nullptr, nullptr, nullptr);
}

QIL_API int QIL_SearchToolSetParam3(QID id, int n, double a0, double a1, double s0, double s1, double sc, int sp, int ac, int to, int sm, int gc)
{
    return SetP(id, n, a0, a1, s0, s1, sc, sp, ac, &to, &sm, &gc, nullptr);
}

QIL_API int QIL_SearchToolSetParam4(QID id, int n, double a0, double a1, double s0, double s1, double sc, int sp, int ac, int to, int sm, int gc, int gd)
{
    return SetP(id, n, a0, a1, s0, s1, sc, sp, ac, &to, &sm, &gc, &gd);
}

QIL_API int QIL_SearchToolGetParam(QID id, int* n, double* a0, double* a1, double* s0, double* s1, double* sc, int* sp, int* ac)
{
    return GetP(id, n, a0, a1, s0, s1, sc, sp, ac, nullptr, nullptr, nullptr, nullptr);
}

QIL_API int QIL_SearchToolGetParam2(QID id, int* n, double* a0, double* a1, double* s0, double* s1, double* sc, int* sp, int* ac, int* to)
{
    return GetP(id, n, a0, a1, s0, s1, sc, sp, ac, to, nullptr, nullptr, nullptr);
}

QIL_API int QIL_SearchToolGetParam3(QID id, int* n, double* a0, double* a1, double* s0, double* s1, double* sc, int* sp, int* ac, int* to, int* sm, int* gc)
{
    return GetP(id, n, a0, a1, s0, s1, sc, sp, ac, to, sm, gc, nullptr);
}

QIL_API int QIL_SearchToolGetParam4(QID id, int* n, double* a0, double* a1, double* s0, double* s1, double* sc, int* sp, int* ac, int* to, int* sm, int* gc, int* gd)
{
    return GetP(id, n, a0, a1, s0, s1, sc, sp, ac, to, sm, gc, gd);
}

// ---- the model: Circle 0, Cross 1, Rectangle 2 (drawn from p1..p4), Edge 10 (learned from the train region)
QIL_API int QIL_SearchToolSetPatternParam(QID id, int type, double bx, double by, double p1, double p2, double p3, double p4)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    if (type != 0 && type != 1 && type != 2 && type != 10) return Q_ERR_INVALIDPARAM;
    t->patternType = type;
    t->ptBase = QIL_POINTF{ bx, by };
    t->p1 = p1; t->p2 = p2; t->p3 = p3; t->p4 = p4;
    t->trained = false;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetPatternParam(QID id, int* type, double* bx, double* by, double* p1, double* p2, double* p3, double* p4)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *type = t->patternType;
    *bx = t->ptBase.x; *by = t->ptBase.y;
    *p1 = t->p1; *p2 = t->p2; *p3 = t->p3; *p4 = t->p4;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolTrain(QID id)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->trained = false;
    t->results.clear();
    if (t->patternType != 10)
    {
        if (!DrawModel(t->patternType, t->p1, t->p2, t->p3, t->p4, t->prm, t->model)) return Q_ERR_INVALIDPARAM;
        t->ref = cv::Point2d(t->ptBase.x, t->ptBase.y);
        for (auto& c : t->model.curves)
            for (auto& p : c) p += cv::Point2f((float)t->ptBase.x, (float)t->ptBase.y);
        t->model.centre = t->ref;
        SetContour(t, t->model.curves, cv::Point2f(0, 0));
        t->trained = true;
        return Q_ERR_SUCCESS;
    }
    QilImage* img = qil_get<QilImage>(t->trainImage);
    if (!img || t->trainRect.w < 2 || t->trainRect.h < 2) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey();
    cv::Mat mask = RegionMask(grey.size(), t->trainRect, t->trainAng);
    auto curves = TraceCurves(EdgeMap(grey, mask, t->prm));
    cv::Point2d centre(t->trainRect.x + t->trainRect.w / 2 - 0.5, t->trainRect.y + t->trainRect.h / 2 - 0.5);
    if (!BuildModel(grey, curves, centre, t->prm, false, t->model)) return Q_ERR_FAIL;
    QIL_POINTF o = Origin(t);
    t->ref = cv::Point2d(o.x, o.y);
    SetContour(t, curves, cv::Point2f((float)t->trainRect.x, (float)t->trainRect.y));
    t->trained = true;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolIsTrained(QID id, BOOL* trained)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *trained = t->trained ? 1 : 0;
    return Q_ERR_SUCCESS;
}

// the trained edges as a contour, in train-rect coordinates (the tool's own contour)
QIL_API int QIL_SearchToolGetTrainEdgeContour(QID id, QID* contour)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *contour = t->trained ? t->contour : 0;
    return Q_ERR_SUCCESS;
}

// replace the trained edges by a contour (train-rect coordinates): the model follows its curves
QIL_API int QIL_SearchToolSetTrainEdgeContour(QID id, QID contour)
{
    SearchTool* t = Tool(id);
    QilContour* c = qil_get<QilContour>(contour);
    if (!t || !c) return Q_ERR_INVALIDPARAM;
    std::vector<std::vector<cv::Point2f>> curves;
    cv::Point2f off((float)t->trainRect.x, (float)t->trainRect.y);
    if (t->patternType != 10) off = cv::Point2f(0, 0);
    for (auto& cu : c->curves)
    {
        std::vector<cv::Point2f> v;
        for (auto& p : cu.pts) v.push_back(cv::Point2f((float)p.x, (float)p.y) + off);
        if (v.size() >= 2) curves.push_back(v);
    }
    QilImage* img = qil_get<QilImage>(t->trainImage);
    cv::Mat grey = (img && t->patternType == 10) ? img->Grey() : cv::Mat();
    cv::Point2d centre = t->patternType == 10 ? cv::Point2d(t->trainRect.x + t->trainRect.w / 2 - 0.5, t->trainRect.y + t->trainRect.h / 2 - 0.5) : t->model.centre;
    Model m;
    if (!BuildModel(grey, curves, centre, t->prm, t->patternType != 10, m)) return Q_ERR_INVALIDPARAM;
    t->model = m;
    if (t->patternType == 10) { QIL_POINTF o = Origin(t); t->ref = cv::Point2d(o.x, o.y); }
    SetContour(t, curves, off);
    t->trained = true;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolRun(QID id)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->results.clear();
    QilImage* img = qil_get<QilImage>(t->inputImage);
    if (!img || !t->trained) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey();
    cv::Rect roi(0, 0, grey.cols, grey.rows);
    if (t->searchRect.w >= 1 && t->searchRect.h >= 1)
        roi = cv::Rect((int)std::floor(t->searchRect.x), (int)std::floor(t->searchRect.y), (int)std::ceil(t->searchRect.w), (int)std::ceil(t->searchRect.h));
    for (auto& f : Search(t->model, grey, roi, t->prm, t->patternType == 0))
    {
        // f is where the model centre lies; the origin is the pattern's reference point mapped the same way
        CQilSearchResult r{ f.score, f.ang, f.scale, f.x, f.y };
        double a = f.ang * CV_PI / 180;
        cv::Point2d d = Rot((t->ref.x - t->model.centre.x) * f.scale, (t->ref.y - t->model.centre.y) * f.scale, std::cos(a), std::sin(a));
        r.fOriginX = f.x + d.x;
        r.fOriginY = f.y + d.y;
        t->results.push_back(r);
    }
    return t->results.empty() ? Q_ERR_NOFINDGRAPH : Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetResultsCount(QID id, int* n)
{
    SearchTool* t = Tool(id);
    if (!t) return Q_ERR_INVALIDPARAM;
    *n = (int)t->results.size();
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetResultByIndex(QID id, int i, CQilSearchResult* r)
{
    SearchTool* t = Tool(id);
    if (!t || i < 0 || i >= (int)t->results.size()) return Q_ERR_INVALIDPARAM;
    *r = t->results[i];
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SearchToolGetResultMapPt(QID id, int i, QIL_POINTF pt, QIL_POINTF* out)
{
    SearchTool* t = Tool(id);
    if (!t || i < 0 || i >= (int)t->results.size()) return Q_ERR_INVALIDPARAM;
    *out = MapPt(t, t->results[i], pt);
    return Q_ERR_SUCCESS;
}

// a rect of the pattern frame through result i: the same size times the scale, around the mapped
// centre, turned by the result's angle
QIL_API int QIL_SearchToolGetResultMapRect(QID id, int i, QIL_RECTF rect, QIL_RECTF* out, double* ang)
{
    SearchTool* t = Tool(id);
    if (!t || i < 0 || i >= (int)t->results.size()) return Q_ERR_INVALIDPARAM;
    const CQilSearchResult& r = t->results[i];
    QIL_POINTF c = MapPt(t, r, QIL_POINTF{ rect.x + rect.w / 2, rect.y + rect.h / 2 });
    double w = rect.w * r.fScale, h = rect.h * r.fScale;
    *out = QIL_RECTF{ c.x - w / 2, c.y - h / 2, w, h };
    *ang = r.fAngle;
    return Q_ERR_SUCCESS;
}
