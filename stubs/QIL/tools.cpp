// Stand-in for the native imaging library "QIL": its binary (binarisation) tool, blob tool and edge tool,
// with the entries QilDll.cs declares and Qilintf.cs, QilBlobTool.cs, WQilEdgeTool.cs and WLineTool.cs use.
// The image work is handed to OpenCV (threshold/Otsu, connected components, contours, Sobel/Canny). See qil.h.
#include "qil.h"
#include <algorithm>
#include <cmath>

// mask bits and resolutions, as QilDll.cs names them
enum
{
    BLOB_PARAM_8CONN = 0x01, BLOB_PARAM_AREA = 0x10, BLOB_PARAM_GRAVITY = 0x20, BLOB_PARAM_BOX = 0x40,
    BLOB_PARAM_AVEGRAY = 0x80, BLOB_PARAM_CHAINS = 0x100,
    EDGE_PARAM_ELONGATION = 0x01, EDGE_PARAM_MEAN_DIAMETER = 0x02, EDGE_PARAM_CONVEX_PERIMETER = 0x04,
    EDGE_PARAM_GRAVITY = 0x20, EDGE_PARAM_BOX = 0x40, EDGE_PARAM_FITCIRCLE = 0x80, EDGE_PARAM_FITLINE = 0x100,
    EDGE_PARAM_DARK = 0x1000,
    EDGE_RES_VERYLOW = 0, EDGE_RES_MEDIUM = 2, EDGE_RES_VERYHIGH = 4,
};

// The input image of a tool: its own copy, or a reference to the caller's image.
struct ToolInput
{
    QID id = 0;
    bool owned = false;
    ~ToolInput() { Release(); }
    void Release()
    {
        if (owned && id) qil_free<QilImage>(id);
        id = 0;
        owned = false;
    }
    int Set(QID img, bool copy)
    {
        QilImage* i = qil_get<QilImage>(img);
        if (!i) return Q_ERR_INVALIDPARAM;
        QID keep = copy ? qil_new_image(*i) : img;
        Release();
        id = keep;
        owned = copy;
        return Q_ERR_SUCCESS;
    }
    QilImage* Get() const { return qil_get<QilImage>(id); }
    int Get(QID* img) const
    {
        if (!Get()) return Q_ERR_INVALIDPARAM;
        *img = id;
        return Q_ERR_SUCCESS;
    }
};

// copy up to *n points (all of them when the buffers are null: only the count is asked) and give the count back
static int put_points(const std::vector<QIL_POINTF>& pts, int* n, double* xs, double* ys)
{
    if (xs && ys)
    {
        int m = std::min(*n, (int)pts.size());
        for (int i = 0; i < m; ++i) { xs[i] = pts[i].x; ys[i] = pts[i].y; }
        *n = m;
    }
    else
        *n = (int)pts.size();
    return Q_ERR_SUCCESS;
}

// ================================================================ binary tool
// Binarises its input (an own copy: the callers free theirs right after) with a fixed threshold or Otsu's:
// grey > threshold gives 255, else 0. GetParam gives the threshold last used.
struct BinaryTool
{
    ToolInput in;
    bool bAuto = false;
    int nThreshold = 127;
};

QIL_API int QIL_CreateBinaryTool(QID* id)
{
    *id = qil_add(std::make_shared<BinaryTool>());
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeBinaryTool(QID id) { return qil_free<BinaryTool>(id) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM; }

QIL_API int QIL_BinaryToolSetInputImage(QID tool, QID img)
{
    BinaryTool* t = qil_get<BinaryTool>(tool);
    return t ? t->in.Set(img, true) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_BinaryToolGetInputImage(QID tool, QID* img)
{
    BinaryTool* t = qil_get<BinaryTool>(tool);
    return t ? t->in.Get(img) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_BinaryToolSetParam(QID tool, BOOL bAuto, int nThreshold)
{
    BinaryTool* t = qil_get<BinaryTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->bAuto = bAuto != 0;
    t->nThreshold = nThreshold;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_BinaryToolGetParam(QID tool, BOOL* bAuto, int* nThreshold)
{
    BinaryTool* t = qil_get<BinaryTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    *bAuto = t->bAuto;
    *nThreshold = t->nThreshold;
    return Q_ERR_SUCCESS;
}

// the output: a new 8-bit 0/255 image, owned by the caller
QIL_API int QIL_BinaryToolGetOutput(QID tool, QID* img)
{
    BinaryTool* t = qil_get<BinaryTool>(tool);
    QilImage* src = t ? t->in.Get() : nullptr;
    if (!src) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = src->Grey(), bin;
    if (t->bAuto)
        t->nThreshold = (int)cv::threshold(grey, bin, 0, 255, cv::THRESH_BINARY | cv::THRESH_OTSU);
    else
        cv::threshold(grey, bin, t->nThreshold, 255, cv::THRESH_BINARY);
    QilImage out;
    out.FromMat(bin);
    *img = qil_new_image(out);
    return Q_ERR_SUCCESS;
}

// ================================================================ blob tool
// Blobs are the connected pixels above the threshold (white on black) or at/below it (black on white),
// 8- or 4-connected, kept when minArea <= area <= maxArea, in raster order of their first pixel.
// The features asked in the mask are filled; the hole count always. Chains (BLOB_PARAM_CHAINS): the
// outer boundary first, then each hole's boundary, as the boundary pixels in order.
struct Blob
{
    CQilBlobResult r;
    std::vector<std::vector<QIL_POINTF>> chains;
};

struct BlobTool
{
    ToolInput in;
    bool bWhiteOnBlack = false;
    int nMinArea = 1, nMaxArea = 1000, nThreshold = 127;
    int nMask = BLOB_PARAM_AREA | BLOB_PARAM_GRAVITY | BLOB_PARAM_BOX;
    std::vector<Blob> results;
};

QIL_API int QIL_CreateBlobTool(QID* id)
{
    *id = qil_add(std::make_shared<BlobTool>());
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeBlobTool(QID id) { return qil_free<BlobTool>(id) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM; }

QIL_API int QIL_BlobToolSetInputImage(QID tool, QID img, BOOL bCopy)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    return t ? t->in.Set(img, bCopy != 0) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_BlobToolGetInputImage(QID tool, QID* img)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    return t ? t->in.Get(img) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_BlobToolSetParam(QID tool, BOOL bWhiteOnBlack, int nMinArea, int nMaxArea, int nThreshold, int nMask)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->bWhiteOnBlack = bWhiteOnBlack != 0;
    t->nMinArea = nMinArea;
    t->nMaxArea = nMaxArea;
    t->nThreshold = nThreshold;
    t->nMask = nMask;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_BlobToolGetParam(QID tool, BOOL* bWhiteOnBlack, int* nMinArea, int* nMaxArea, int* nThreshold, int* nMask)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    *bWhiteOnBlack = t->bWhiteOnBlack;
    *nMinArea = t->nMinArea;
    *nMaxArea = t->nMaxArea;
    *nThreshold = t->nThreshold;
    *nMask = t->nMask;
    return Q_ERR_SUCCESS;
}

static std::vector<QIL_POINTF> to_points(const std::vector<cv::Point>& c)
{
    std::vector<QIL_POINTF> pts(c.size());
    for (size_t i = 0; i < c.size(); ++i) pts[i] = QIL_POINTF{ (double)c[i].x, (double)c[i].y };
    return pts;
}

QIL_API int QIL_BlobToolRun(QID tool)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->results.clear();
    QilImage* img = t->in.Get();
    if (!img) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey(), bin, labels, stats, cents;
    cv::threshold(grey, bin, t->nThreshold, 255, t->bWhiteOnBlack ? cv::THRESH_BINARY : cv::THRESH_BINARY_INV);
    int n = cv::connectedComponentsWithStats(bin, labels, stats, cents, (t->nMask & BLOB_PARAM_8CONN) ? 8 : 4, CV_32S);
    for (int l = 1; l < n; ++l)
    {
        int area = stats.at<int>(l, cv::CC_STAT_AREA);
        if (area < t->nMinArea || area > t->nMaxArea) continue;
        int x0 = stats.at<int>(l, cv::CC_STAT_LEFT), y0 = stats.at<int>(l, cv::CC_STAT_TOP);
        int bw = stats.at<int>(l, cv::CC_STAT_WIDTH), bh = stats.at<int>(l, cv::CC_STAT_HEIGHT);
        // the blob alone, in its box with a 1-pixel frame, and the sum of its grey values
        cv::Mat one = cv::Mat::zeros(bh + 2, bw + 2, CV_8U);
        double sum = 0;
        for (int y = 0; y < bh; ++y)
            for (int x = 0; x < bw; ++x)
                if (labels.at<int>(y0 + y, x0 + x) == l)
                {
                    one.at<uint8_t>(y + 1, x + 1) = 255;
                    sum += grey.at<uint8_t>(y0 + y, x0 + x);
                }
        std::vector<std::vector<cv::Point>> cont;
        std::vector<cv::Vec4i> hier;
        cv::findContours(one, cont, hier, cv::RETR_CCOMP, cv::CHAIN_APPROX_NONE, cv::Point(x0 - 1, y0 - 1));
        Blob b;
        memset(&b.r, 0, sizeof(b.r));
        for (size_t c = 0; c < cont.size(); ++c)
            if (hier[c][3] >= 0) b.r.nHole++;
        if (t->nMask & BLOB_PARAM_AREA) b.r.dArea = area;
        if (t->nMask & BLOB_PARAM_AVEGRAY) b.r.dAveGray = sum / area;
        if (t->nMask & BLOB_PARAM_GRAVITY) { b.r.dCogX = cents.at<double>(l, 0); b.r.dCogY = cents.at<double>(l, 1); }
        if (t->nMask & BLOB_PARAM_BOX) { b.r.dMinX = x0; b.r.dMinY = y0; b.r.dMaxX = x0 + bw - 1; b.r.dMaxY = y0 + bh - 1; }
        if (t->nMask & BLOB_PARAM_CHAINS)
        {
            for (size_t c = 0; c < cont.size(); ++c)
                if (hier[c][3] < 0) b.chains.push_back(to_points(cont[c]));
            for (size_t c = 0; c < cont.size(); ++c)
                if (hier[c][3] >= 0) b.chains.push_back(to_points(cont[c]));
        }
        t->results.push_back(std::move(b));
    }
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_BlobToolGetResultsCount(QID tool, int* n)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    *n = (int)t->results.size();
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_BlobToolGetResultByIndex(QID tool, int i, CQilBlobResult* r)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    if (!t || i < 0 || i >= (int)t->results.size()) return Q_ERR_INVALIDPARAM;
    *r = t->results[i].r;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_BlobToolGetResultChainsCount(QID tool, int i, int* n)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    if (!t || i < 0 || i >= (int)t->results.size()) return Q_ERR_INVALIDPARAM;
    *n = (int)t->results[i].chains.size();
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_BlobToolGetResultChainsPts(QID tool, int i, int c, int* n, double* xs, double* ys)
{
    BlobTool* t = qil_get<BlobTool>(tool);
    if (!t || i < 0 || i >= (int)t->results.size() || c < 0 || c >= (int)t->results[i].chains.size()) return Q_ERR_INVALIDPARAM;
    return put_points(t->results[i].chains[c], n, xs, ys);
}

// ================================================================ edge tool
// Edge chains of the grey image:
// - smoothness (Param2): size of the Gaussian filter, 1-47 (made odd);
// - resolution EDGE_RES_VERYLOW..VERYHIGH: the weakest edge kept, a step of 64, 32, 16, 8 or 4 grey levels
//   (Canny hysteresis from there down to half of it), on a gradient scaled so that a step of d levels reads d;
// - edge points at sub-pixel places along the gradient, linked into 8-connected chains; chain ends no more
//   than the gap distance (Param2) apart are joined when the gap continues both ends' directions within
//   180*(100-continuity)/100 degrees (continuity 0-100, Param2); a chain joined to itself is closed;
// - chains of fewer than 3 points are dropped;
// - EDGE_PARAM_DARK keeps only the closed chains around darker insides (edges of dark objects) and the open ones.
// Per chain, the features asked in the mask: elongation (minor/major axis of the points, 0 = straight, 1 = round),
// convex perimeter (of the points' hull; 2 x length for a straight chain), mean diameter (convex perimeter / pi),
// centre of gravity, box, fitted circle or, with EDGE_PARAM_FITLINE, the fitted line a*x+b*y+c=0 (a*a+b*b=1)
// in dFitCircleCenX/CenY/Radius.
struct EdgeChain
{
    std::vector<QIL_POINTF> pts;
    bool closed = false;
    CQilEdgeResult r;
};

struct EdgeTool
{
    ToolInput in;
    int nMask = EDGE_PARAM_GRAVITY | EDGE_PARAM_BOX;
    int nRes = EDGE_RES_MEDIUM;
    int nSmooth = 5, nGapDist = 3, nGapContinuty = 50;
    std::vector<EdgeChain> results;
};

QIL_API int QIL_CreateEdgeTool(QID* id)
{
    *id = qil_add(std::make_shared<EdgeTool>());
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeEdgeTool(QID id) { return qil_free<EdgeTool>(id) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM; }

QIL_API int QIL_EdgeToolSetInputImage(QID tool, QID img, BOOL bCopy)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    return t ? t->in.Set(img, bCopy != 0) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_EdgeToolGetInputImage(QID tool, QID* img)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    return t ? t->in.Get(img) : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_EdgeToolSetParam(QID tool, int nMask, int nRes)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->nMask = nMask;
    t->nRes = nRes;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_EdgeToolGetParam(QID tool, int* nMask, int* nRes)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    *nMask = t->nMask;
    *nRes = t->nRes;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_EdgeToolSetParam2(QID tool, int nSmooth, int nGapDist, int nGapContinuty)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->nSmooth = nSmooth;
    t->nGapDist = nGapDist;
    t->nGapContinuty = nGapContinuty;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_EdgeToolGetParam2(QID tool, int* nSmooth, int* nGapDist, int* nGapContinuty)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    *nSmooth = t->nSmooth;
    *nGapDist = t->nGapDist;
    *nGapContinuty = t->nGapContinuty;
    return Q_ERR_SUCCESS;
}

static const int kDx[8] = { 1, 0, -1, 0, 1, -1, -1, 1 };   // the 4-neighbours first, then the diagonal ones
static const int kDy[8] = { 0, 1, 0, -1, 1, 1, -1, -1 };

// follow unvisited edge pixels from p, 4-neighbours first, appending them to chain
static void trace(const cv::Mat& edge, cv::Mat& seen, cv::Point p, std::vector<cv::Point>& chain)
{
    for (;;)
    {
        int k = 0;
        for (; k < 8; ++k)
        {
            int x = p.x + kDx[k], y = p.y + kDy[k];
            if (x >= 0 && y >= 0 && x < edge.cols && y < edge.rows && edge.at<uint8_t>(y, x) && !seen.at<uint8_t>(y, x)) break;
        }
        if (k == 8) return;
        p = cv::Point(p.x + kDx[k], p.y + kDy[k]);
        seen.at<uint8_t>(p) = 1;
        chain.push_back(p);
    }
}

static int degree(const cv::Mat& edge, cv::Point p)
{
    int d = 0;
    for (int k = 0; k < 8; ++k)
    {
        int x = p.x + kDx[k], y = p.y + kDy[k];
        if (x >= 0 && y >= 0 && x < edge.cols && y < edge.rows && edge.at<uint8_t>(y, x)) ++d;
    }
    return d;
}

// outward direction at one end of a chain (end 0 = first point, 1 = last)
static cv::Point2d end_dir(const std::vector<QIL_POINTF>& p, int end)
{
    size_t n = p.size(), k = std::min<size_t>(5, n - 1);
    const QIL_POINTF& a = end ? p[n - 1] : p[0];
    const QIL_POINTF& b = end ? p[n - 1 - k] : p[k];
    return cv::Point2d(a.x - b.x, a.y - b.y);
}

static bool within(cv::Point2d d, cv::Point2d v, double tolDeg)
{
    double nd = std::hypot(d.x, d.y), nv = std::hypot(v.x, v.y);
    if (nd == 0 || nv == 0) return true;
    double c = std::max(-1.0, std::min(1.0, (d.x * v.x + d.y * v.y) / (nd * nv)));
    return std::acos(c) * 180 / CV_PI <= tolDeg + 1e-9;
}

// join chain ends across gaps, nearest first; ends are numbered 2*chain (first point) and 2*chain+1 (last)
static void link_gaps(std::vector<EdgeChain>& ch, double gap, double tolDeg)
{
    int n = (int)ch.size();
    auto endpt = [&](int e) -> const QIL_POINTF& { return e % 2 ? ch[e / 2].pts.back() : ch[e / 2].pts.front(); };
    // the possible joins, found through a grid of gap-sized cells
    double cell = std::max(gap, 1.0);
    auto key = [&](double x, double y) { return std::make_pair((long)std::floor(x / cell), (long)std::floor(y / cell)); };
    std::map<std::pair<long, long>, std::vector<int>> grid;
    for (int e = 0; e < 2 * n; ++e)
        if (!ch[e / 2].closed) grid[key(endpt(e).x, endpt(e).y)].push_back(e);
    struct Join { double d; int a, b; };
    std::vector<Join> joins;
    for (int a = 0; a < 2 * n; ++a)
    {
        if (ch[a / 2].closed) continue;
        const QIL_POINTF& pa = endpt(a);
        std::pair<long, long> k = key(pa.x, pa.y);
        for (long gy = k.second - 1; gy <= k.second + 1; ++gy)
            for (long gx = k.first - 1; gx <= k.first + 1; ++gx)
            {
                auto it = grid.find(std::make_pair(gx, gy));
                if (it == grid.end()) continue;
                for (int b : it->second)
                {
                    if (b <= a || (a / 2 == b / 2 && ch[a / 2].pts.size() < 3)) continue;
                    const QIL_POINTF& pb = endpt(b);
                    cv::Point2d ab(pb.x - pa.x, pb.y - pa.y);
                    double d = std::hypot(ab.x, ab.y);
                    if (d > gap || !within(end_dir(ch[a / 2].pts, a % 2), ab, tolDeg) || !within(end_dir(ch[b / 2].pts, b % 2), -ab, tolDeg)) continue;
                    joins.push_back(Join{ d, a, b });
                }
            }
    }
    std::stable_sort(joins.begin(), joins.end(), [](const Join& x, const Join& y) { return x.d < y.d; });
    std::vector<int> link(2 * n, -1);
    for (const Join& j : joins)
        if (link[j.a] < 0 && link[j.b] < 0) { link[j.a] = j.b; link[j.b] = j.a; }

    // the joined chains are paths or rings of the old ones; each is walked from a free end (or anywhere on a ring)
    std::vector<EdgeChain> out;
    std::vector<bool> used(n, false);
    for (int c = 0; c < n; ++c)
    {
        if (used[c]) continue;
        if (ch[c].closed) { used[c] = true; out.push_back(std::move(ch[c])); continue; }
        int cur = c, outEnd = 0;
        bool ring = false;
        for (;;)
        {
            int nx = link[2 * cur + outEnd];
            if (nx < 0) break;
            cur = nx / 2;
            outEnd = 1 - nx % 2;
            if (cur == c) { ring = true; outEnd = 0; break; }
        }
        EdgeChain r;
        r.closed = ring;
        int e = outEnd;          // enter cur at its free end
        for (;;)
        {
            used[cur] = true;
            const std::vector<QIL_POINTF>& p = ch[cur].pts;
            if (e == 0) r.pts.insert(r.pts.end(), p.begin(), p.end());
            else r.pts.insert(r.pts.end(), p.rbegin(), p.rend());
            int nx = link[2 * cur + 1 - e];
            if (nx < 0 || used[nx / 2]) break;
            cur = nx / 2;
            e = nx % 2;
        }
        out.push_back(std::move(r));
    }
    ch.swap(out);
}

// is the inside of a closed chain darker than a 2-pixel ring around it? (worked out in the chain's box)
static bool dark_inside(const cv::Mat& grey, const std::vector<QIL_POINTF>& pts)
{
    std::vector<cv::Point> poly;
    for (const QIL_POINTF& p : pts) poly.push_back(cv::Point((int)std::lround(p.x), (int)std::lround(p.y)));
    cv::Rect box = cv::boundingRect(poly);
    box = cv::Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6) & cv::Rect(0, 0, grey.cols, grey.rows);
    for (cv::Point& p : poly) p -= box.tl();
    cv::Mat in = cv::Mat::zeros(box.size(), CV_8U), ring, inner;
    cv::fillPoly(in, std::vector<std::vector<cv::Point>>{ poly }, cv::Scalar(255));
    cv::dilate(in, ring, cv::Mat(), cv::Point(-1, -1), 2);
    ring -= in;
    cv::erode(in, inner, cv::Mat(), cv::Point(-1, -1), 2);
    if (cv::countNonZero(inner) == 0 || cv::countNonZero(ring) == 0) return false;
    return cv::mean(grey(box), inner)[0] < cv::mean(grey(box), ring)[0];
}

static void features(EdgeChain& c, int mask)
{
    CQilEdgeResult& r = c.r;
    memset(&r, 0, sizeof(r));
    const std::vector<QIL_POINTF>& p = c.pts;
    double n = (double)p.size(), mx = 0, my = 0;
    for (const QIL_POINTF& q : p) { mx += q.x; my += q.y; }
    mx /= n; my /= n;
    double sxx = 0, syy = 0, sxy = 0;
    for (const QIL_POINTF& q : p) { sxx += (q.x - mx) * (q.x - mx); syy += (q.y - my) * (q.y - my); sxy += (q.x - mx) * (q.y - my); }
    // principal axes of the points: l1 >= l2, (nx, ny) the unit normal to the major axis
    double tr = sxx + syy, det = std::sqrt((sxx - syy) * (sxx - syy) + 4 * sxy * sxy);
    double l1 = (tr + det) / 2, l2 = std::max(0.0, (tr - det) / 2);
    double th = 0.5 * std::atan2(2 * sxy, sxx - syy);
    double nx = -std::sin(th), ny = std::cos(th);
    std::vector<cv::Point2f> fp, hull;
    for (const QIL_POINTF& q : p) fp.push_back(cv::Point2f((float)q.x, (float)q.y));
    cv::convexHull(fp, hull);
    double conv = hull.size() > 1 ? cv::arcLength(hull, true) : 0;
    if (mask & EDGE_PARAM_ELONGATION) r.dElongation = l1 > 0 ? std::sqrt(l2 / l1) : 0;
    if (mask & EDGE_PARAM_CONVEX_PERIMETER) r.dConvexPerimeter = conv;
    if (mask & EDGE_PARAM_MEAN_DIAMETER) r.dMeanDiameter = conv / CV_PI;
    if (mask & EDGE_PARAM_GRAVITY) { r.dCogX = mx; r.dCogY = my; }
    if (mask & EDGE_PARAM_BOX)
    {
        r.dMinX = r.dMaxX = p[0].x; r.dMinY = r.dMaxY = p[0].y;
        for (const QIL_POINTF& q : p)
        {
            r.dMinX = std::min(r.dMinX, q.x); r.dMaxX = std::max(r.dMaxX, q.x);
            r.dMinY = std::min(r.dMinY, q.y); r.dMaxY = std::max(r.dMaxY, q.y);
        }
    }
    if (mask & EDGE_PARAM_FITLINE)
    {
        if (nx < 0 || (nx == 0 && ny < 0)) { nx = -nx; ny = -ny; }
        r.dFitCircleCenX = nx;
        r.dFitCircleCenY = ny;
        r.dFitCircleRadius = -(nx * mx + ny * my);
    }
    else if ((mask & EDGE_PARAM_FITCIRCLE) && p.size() >= 3)
    {
        // algebraic fit (x-cx)^2+(y-cy)^2=R^2 about the centroid, then Gauss-Newton on the distances
        double suu = 0, svv = 0, suv = 0, suuu = 0, svvv = 0, suvv = 0, svuu = 0;
        for (const QIL_POINTF& q : p)
        {
            double u = q.x - mx, v = q.y - my;
            suu += u * u; svv += v * v; suv += u * v;
            suuu += u * u * u; svvv += v * v * v; suvv += u * v * v; svuu += v * u * u;
        }
        double d = suu * svv - suv * suv;
        if (std::fabs(d) < 1e-12) return;
        double bu = 0.5 * (suuu + suvv), bv = 0.5 * (svvv + svuu);
        double cx = (bu * svv - bv * suv) / d, cy = (bv * suu - bu * suv) / d;
        double R = std::sqrt(cx * cx + cy * cy + (suu + svv) / n);
        cx += mx; cy += my;
        for (int it = 0; it < 20; ++it)
        {
            cv::Matx33d A = cv::Matx33d::zeros();
            cv::Vec3d g(0, 0, 0);
            for (const QIL_POINTF& q : p)
            {
                double dx = q.x - cx, dy = q.y - cy, ri = std::hypot(dx, dy);
                if (ri == 0) continue;
                cv::Vec3d J(-dx / ri, -dy / ri, -1);
                double e = ri - R;
                A += J * J.t();
                g += J * e;
            }
            cv::Vec3d s;
            if (!cv::solve(A, -g, s)) break;
            cx += s[0]; cy += s[1]; R += s[2];
            if (std::fabs(s[0]) + std::fabs(s[1]) + std::fabs(s[2]) < 1e-9) break;
        }
        r.dFitCircleCenX = cx;
        r.dFitCircleCenY = cy;
        r.dFitCircleRadius = R;
    }
}

QIL_API int QIL_EdgeToolRun(QID tool)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->results.clear();
    QilImage* img = t->in.Get();
    if (!img) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey(), sm;
    grey.convertTo(sm, CV_32F);
    int k = std::max(1, std::min(47, t->nSmooth)) | 1;
    double sigma = 0;
    if (k > 1)
    {
        sigma = 0.3 * ((k - 1) * 0.5 - 1) + 0.8;
        cv::GaussianBlur(sm, sm, cv::Size(k, k), sigma);
    }
    // gradient scaled so that a step of d grey levels peaks at about d, whatever the smoothing
    double scale = std::max(1.0, std::sqrt(2 * CV_PI) * sigma / 2) / 4;
    cv::Mat gx, gy, mag, gx16, gy16, edge;
    cv::Sobel(sm, gx, CV_32F, 1, 0, 3, scale);
    cv::Sobel(sm, gy, CV_32F, 0, 1, 3, scale);
    cv::magnitude(gx, gy, mag);
    gx.convertTo(gx16, CV_16S, 8);
    gy.convertTo(gy16, CV_16S, 8);
    static const double kStep[5] = { 64, 32, 16, 8, 4 };
    double hi = kStep[std::max((int)EDGE_RES_VERYLOW, std::min((int)EDGE_RES_VERYHIGH, t->nRes))] * 8;
    cv::Canny(gx16, gy16, edge, hi / 2, hi, true);

    // drop staircase corners (a pixel whose only two neighbours are a horizontal and a vertical one)
    for (int y = 0; y < edge.rows; ++y)
        for (int x = 0; x < edge.cols; ++x)
        {
            if (!edge.at<uint8_t>(y, x) || degree(edge, cv::Point(x, y)) != 2) continue;
            bool h = (x > 0 && edge.at<uint8_t>(y, x - 1)) || (x + 1 < edge.cols && edge.at<uint8_t>(y, x + 1));
            bool v = (y > 0 && edge.at<uint8_t>(y - 1, x)) || (y + 1 < edge.rows && edge.at<uint8_t>(y + 1, x));
            if (h && v) edge.at<uint8_t>(y, x) = 0;
        }

    // chains: from the ends first, then what is left (loops), both ways from the start
    cv::Mat seen = cv::Mat::zeros(edge.size(), CV_8U);
    std::vector<std::vector<cv::Point>> pix;
    for (int pass = 0; pass < 2; ++pass)
        for (int y = 0; y < edge.rows; ++y)
            for (int x = 0; x < edge.cols; ++x)
            {
                cv::Point p(x, y);
                if (!edge.at<uint8_t>(p) || seen.at<uint8_t>(p) || (pass == 0 && degree(edge, p) != 1)) continue;
                seen.at<uint8_t>(p) = 1;
                std::vector<cv::Point> fwd{ p }, back;
                trace(edge, seen, p, fwd);
                trace(edge, seen, p, back);
                std::reverse(back.begin(), back.end());
                back.insert(back.end(), fwd.begin(), fwd.end());
                pix.push_back(back);
            }

    // sub-pixel places: a parabola through the gradient magnitude across the edge
    std::vector<EdgeChain> ch;
    for (const std::vector<cv::Point>& c : pix)
    {
        EdgeChain e;
        for (const cv::Point& p : c)
        {
            float ex = gx.at<float>(p), ey = gy.at<float>(p);
            int sx = 0, sy = 0;
            if (std::fabs(ex) > 0.4142f * std::fabs(ey)) sx = ex > 0 ? 1 : -1;
            if (std::fabs(ey) > 0.4142f * std::fabs(ex)) sy = ey > 0 ? 1 : -1;
            cv::Point pm(p.x - sx, p.y - sy), pp(p.x + sx, p.y + sy);
            double off = 0;
            cv::Rect all(0, 0, mag.cols, mag.rows);
            if ((sx || sy) && all.contains(pm) && all.contains(pp))
            {
                double m0 = mag.at<float>(p), a = mag.at<float>(pm), b = mag.at<float>(pp), den = a - 2 * m0 + b;
                if (den < 0) off = std::max(-0.5, std::min(0.5, 0.5 * (a - b) / den));
            }
            e.pts.push_back(QIL_POINTF{ p.x + off * sx, p.y + off * sy });
        }
        e.closed = c.size() > 2 && std::abs(c.front().x - c.back().x) <= 1 && std::abs(c.front().y - c.back().y) <= 1;
        ch.push_back(std::move(e));
    }
    int cont = std::max(0, std::min(100, t->nGapContinuty));
    link_gaps(ch, t->nGapDist, 180.0 * (100 - cont) / 100);

    for (EdgeChain& c : ch)
    {
        if (c.pts.size() < 3) continue;
        if ((t->nMask & EDGE_PARAM_DARK) && c.closed && !dark_inside(grey, c.pts)) continue;
        features(c, t->nMask);
        t->results.push_back(std::move(c));
    }
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_EdgeToolGetResultsCount(QID tool, int* n)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t) return Q_ERR_INVALIDPARAM;
    *n = (int)t->results.size();
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_EdgeToolGetResultByIndex(QID tool, int i, CQilEdgeResult* r)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t || i < 0 || i >= (int)t->results.size()) return Q_ERR_INVALIDPARAM;
    *r = t->results[i].r;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_EdgeToolGetResultCurvePts(QID tool, int i, int* n, double* xs, double* ys)
{
    EdgeTool* t = qil_get<EdgeTool>(tool);
    if (!t || i < 0 || i >= (int)t->results.size()) return Q_ERR_INVALIDPARAM;
    return put_points(t->results[i].pts, n, xs, ys);
}
