// Stand-in for the native imaging library "QIL" (QIL.dll): the calibrate tool (a dot-grid plate found
// in an image, ordered row by row, and the correction of points and images onto the ideal grid), its
// line-scan linearity table, its mounting on a camera, and the cross-mark search QIL_SearchCrossLine.
// Called from QilDll.cs / QilCalibrateTool.cs / WImage.cs; image work through OpenCV.
#include "qil.h"
#include <algorithm>
#include <cmath>
#include <queue>

namespace
{
// piecewise-linear table along X (line-scan linearity): pixel column -> linear position
struct Lin
{
    bool on = false;
    std::vector<double> pix, val;   // sorted by pix
    static double Interp(const std::vector<double>& xs, const std::vector<double>& ys, double x)
    {
        size_t n = xs.size();
        if (n == 0) return x;
        if (n == 1) return x + ys[0] - xs[0];
        size_t k = std::upper_bound(xs.begin(), xs.end(), x) - xs.begin();
        k = std::min(std::max(k, (size_t)1), n - 1);
        double d = xs[k] - xs[k - 1];
        return d == 0 ? ys[k] : ys[k - 1] + (ys[k] - ys[k - 1]) * (x - xs[k - 1]) / d;
    }
    double Fwd(double x) const { return on ? Interp(pix, val, x) : x; }
    double Inv(double x) const { return on ? Interp(val, pix, x) : x; }
};

// least-squares 2-D polynomial (degree 1 to 3) from one plane to another
struct Poly
{
    int deg = 1, terms = 3;
    double cx = 0, cy = 0, sc = 1;
    double ax[10] = {0}, ay[10] = {0};
    void Mono(double x, double y, double* m) const
    {
        x = (x - cx) / sc; y = (y - cy) / sc;
        m[0] = 1; m[1] = x; m[2] = y;
        if (deg >= 2) { m[3] = x * x; m[4] = x * y; m[5] = y * y; }
        if (deg >= 3) { m[6] = x * x * x; m[7] = x * x * y; m[8] = x * y * y; m[9] = y * y * y; }
    }
    bool Fit(const std::vector<cv::Point2d>& from, const std::vector<cv::Point2d>& to, int degree)
    {
        deg = degree; terms = (deg + 1) * (deg + 2) / 2;
        cx = cy = 0;
        for (auto& p : from) { cx += p.x; cy += p.y; }
        cx /= from.size(); cy /= from.size();
        sc = 1;
        for (auto& p : from) sc = std::max(sc, std::max(std::fabs(p.x - cx), std::fabs(p.y - cy)));
        cv::Mat A((int)from.size(), terms, CV_64F), bx((int)from.size(), 1, CV_64F), by((int)from.size(), 1, CV_64F);
        for (size_t i = 0; i < from.size(); ++i)
        {
            Mono(from[i].x, from[i].y, A.ptr<double>((int)i));
            bx.at<double>((int)i) = to[i].x;
            by.at<double>((int)i) = to[i].y;
        }
        cv::Mat sx, sy;
        if (!cv::solve(A, bx, sx, cv::DECOMP_SVD) || !cv::solve(A, by, sy, cv::DECOMP_SVD)) return false;
        for (int k = 0; k < terms; ++k) { ax[k] = sx.at<double>(k); ay[k] = sy.at<double>(k); }
        return true;
    }
    cv::Point2d Eval(double x, double y) const
    {
        double m[10];
        Mono(x, y, m);
        double rx = 0, ry = 0;
        for (int k = 0; k < terms; ++k) { rx += ax[k] * m[k]; ry += ay[k] * m[k]; }
        return cv::Point2d(rx, ry);
    }
};

// what a calibration corrects with: linearity along X, then the grid fit (immutable once built)
struct CaliModel
{
    bool grid = false;
    Lin lin;
    Poly fwd, inv;   // linearised pixel -> ideal grid, and back
    mutable std::mutex m;
    mutable int mw = 0, mh = 0;
    mutable cv::Mat mx, my;   // remap tables of the last image size

    void Point(QIL_POINTF& p) const
    {
        cv::Point2d q(lin.Fwd(p.x), p.y);
        if (grid) q = fwd.Eval(q.x, q.y);
        p.x = q.x; p.y = q.y;
    }
    void Image(QilImage& img) const
    {
        std::lock_guard<std::mutex> lk(m);
        if (mw != img.w || mh != img.h)
        {
            mx.create(img.h, img.w, CV_32F);
            my.create(img.h, img.w, CV_32F);
            for (int y = 0; y < img.h; ++y)
                for (int x = 0; x < img.w; ++x)
                {
                    cv::Point2d q(x, y);
                    if (grid) q = inv.Eval(x, y);
                    mx.at<float>(y, x) = (float)lin.Inv(q.x);
                    my.at<float>(y, x) = (float)q.y;
                }
            mw = img.w; mh = img.h;
        }
        cv::Mat dst;
        cv::remap(img.Mat(), dst, mx, my, cv::INTER_LINEAR, cv::BORDER_CONSTANT, cv::Scalar::all(0));
        img.FromMat(dst);
    }
};

struct CaliTool
{
    BOOL white = 0;
    int row = 9, col = 9, minsize = 10, maxsize = 100, minspace = 10, maxspace = 100;
    QIL_RECTF search = {0, 0, 0, 0};   // empty: the whole image
    QID input = 0;
    bool ownInput = false;
    // the grid the calibration rests on: row by row, [col + row*nCol]
    bool cali = false;
    int gRow = 0, gCol = 0, imgW = 0, imgH = 0, hor = 0, ver = 0;
    std::vector<QIL_POINTF> pts;
    // line-scan linearity table as given
    bool linOn = false;
    int linWidth = 0;
    std::vector<int> linPix;
    std::vector<double> linVal;
    std::shared_ptr<const CaliModel> model;

    ~CaliTool() { if (ownInput) qil_free<QilImage>(input); }
};

std::shared_ptr<CaliTool> GetTool(QID id)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto& m = QilTable<CaliTool>::Map();
    auto it = m.find(id);
    return it == m.end() ? nullptr : it->second;
}

// rebuild what the tool corrects with from its grid and linearity table
void BuildModel(CaliTool& t)
{
    auto md = std::make_shared<CaliModel>();
    md->lin.on = t.linOn && !t.linPix.empty();
    if (md->lin.on)
    {
        std::vector<size_t> order(t.linPix.size());
        for (size_t i = 0; i < order.size(); ++i) order[i] = i;
        std::sort(order.begin(), order.end(), [&](size_t a, size_t b) { return t.linPix[a] < t.linPix[b]; });
        for (size_t i : order) { md->lin.pix.push_back(t.linPix[i]); md->lin.val.push_back(t.linVal[i]); }
    }
    if (t.cali)
    {
        int n = t.gRow * t.gCol;
        std::vector<cv::Point2d> raw(n), ideal(n);
        for (int i = 0; i < n; ++i) raw[i] = cv::Point2d(md->lin.Fwd(t.pts[i].x), t.pts[i].y);
        // the ideal grid: upright, spacing hor x ver, centred on the grid's middle
        double rm = (t.gRow - 1) / 2.0, cm = (t.gCol - 1) / 2.0;
        int r0 = (int)std::floor(rm), r1 = (int)std::ceil(rm), c0 = (int)std::floor(cm), c1 = (int)std::ceil(cm);
        cv::Point2d cen = (raw[r0 * t.gCol + c0] + raw[r0 * t.gCol + c1] + raw[r1 * t.gCol + c0] + raw[r1 * t.gCol + c1]) * 0.25;
        for (int r = 0; r < t.gRow; ++r)
            for (int c = 0; c < t.gCol; ++c)
                ideal[r * t.gCol + c] = cen + cv::Point2d((c - cm) * t.hor, (r - rm) * t.ver);
        int deg = std::min(3, std::min(t.gRow, t.gCol) - 1);
        md->grid = md->fwd.Fit(raw, ideal, deg) && md->inv.Fit(ideal, raw, deg);
        t.cali = md->grid;
    }
    if (md->grid || md->lin.on) t.model = md;
    else t.model = nullptr;
}

void SetGrid(CaliTool& t, int w, int h, int nRow, int nCol, int hor, int ver, const QIL_POINTF* p)
{
    t.imgW = w; t.imgH = h; t.gRow = nRow; t.gCol = nCol; t.hor = hor; t.ver = ver;
    t.pts.assign(p, p + nRow * nCol);
    t.cali = true;
    BuildModel(t);
}

void ClearGrid(CaliTool& t)
{
    t.cali = false; t.gRow = t.gCol = 0; t.hor = t.ver = 0;
    t.pts.clear();
    BuildModel(t);
}

// ---- the dots of the plate: blobs of the right size and shape, centre weighted by grey level
bool FindDots(const cv::Mat& grey, cv::Rect r, bool white, int minSize, int maxSize, std::vector<cv::Point2d>& dots)
{
    cv::Mat g = grey(r), bin, lab, st, cen;
    double t = cv::threshold(g, bin, 0, 255, (white ? cv::THRESH_BINARY : cv::THRESH_BINARY_INV) | cv::THRESH_OTSU);
    double hi = cv::mean(g, g > t)[0], lo = cv::mean(g, g <= t)[0];
    if (hi - lo < 1) return false;
    int n = cv::connectedComponentsWithStats(bin, lab, st, cen, 8, CV_32S);
    for (int i = 1; i < n; ++i)
    {
        int x = st.at<int>(i, cv::CC_STAT_LEFT), y = st.at<int>(i, cv::CC_STAT_TOP);
        int w = st.at<int>(i, cv::CC_STAT_WIDTH), h = st.at<int>(i, cv::CC_STAT_HEIGHT), area = st.at<int>(i, cv::CC_STAT_AREA);
        if (x == 0 || y == 0 || x + w == g.cols || y + h == g.rows) continue;   // cut by the border
        int size = std::max(w, h);
        if (size < minSize || size > maxSize) continue;
        if (std::min(w, h) * 2 < size || area * 5 < w * h * 2) continue;        // not a round dot
        double sw = 0, sx = 0, sy = 0;
        for (int yy = std::max(0, y - 2); yy < std::min(g.rows, y + h + 2); ++yy)
            for (int xx = std::max(0, x - 2); xx < std::min(g.cols, x + w + 2); ++xx)
            {
                int l = lab.at<int>(yy, xx);
                if (l != i && l != 0) continue;
                double v = g.at<uint8_t>(yy, xx);
                double wt = std::min(1.0, std::max(0.0, (white ? v - lo : hi - v) / (hi - lo)));
                sw += wt; sx += wt * xx; sy += wt * yy;
            }
        if (sw > 0) dots.push_back(cv::Point2d(r.x + sx / sw, r.y + sy / sw));
    }
    return true;
}

// ---- order the dots into nRow x nCol: walk the lattice from the middle dot, row 0 at the top,
// column 0 at the left; the full window of the lattice nearest the search centre is the grid
bool OrderGrid(const std::vector<cv::Point2d>& P, int nRow, int nCol, int minSp, int maxSp, cv::Point2d roiCen, std::vector<QIL_POINTF>& out)
{
    int N = (int)P.size(), need = nRow * nCol;
    if (N < need || nRow < 2 || nCol < 2) return false;
    std::vector<double> nn(N, 1e300);
    for (int i = 0; i < N; ++i)
        for (int j = 0; j < N; ++j)
            if (i != j) nn[i] = std::min(nn[i], cv::norm(P[i] - P[j]));
    std::vector<int> ok;
    for (int i = 0; i < N; ++i)
        if (nn[i] >= minSp && nn[i] <= maxSp) ok.push_back(i);
    if ((int)ok.size() < need) return false;
    std::vector<double> d;
    for (int i : ok) d.push_back(nn[i]);
    std::nth_element(d.begin(), d.begin() + d.size() / 2, d.end());
    double s = d[d.size() / 2];
    // the lattice axes: the angle of the neighbour steps, modulo 90 degrees
    double C = 0, S = 0;
    cv::Point2d mean(0, 0);
    for (int i : ok)
    {
        mean += P[i];
        for (int j : ok)
        {
            double dd = cv::norm(P[j] - P[i]);
            if (j == i || dd < 0.7 * s || dd > 1.3 * s) continue;
            double a = std::atan2(P[j].y - P[i].y, P[j].x - P[i].x);
            C += std::cos(4 * a); S += std::sin(4 * a);
        }
    }
    mean *= 1.0 / ok.size();
    double th = std::atan2(S, C) / 4;
    cv::Point2d u(std::cos(th) * s, std::sin(th) * s), v(-u.y, u.x);
    int seed = ok[0];
    for (int i : ok)
        if (cv::norm(P[i] - mean) < cv::norm(P[seed] - mean)) seed = i;
    std::map<int, cv::Point> at;              // dot -> (col, row)
    std::map<std::pair<int, int>, int> who;   // (col, row) -> dot
    struct Step { int i; cv::Point2d su, sv; };
    std::queue<Step> q;
    at[seed] = cv::Point(0, 0);
    who[{0, 0}] = seed;
    q.push({seed, u, v});
    while (!q.empty())
    {
        Step e = q.front();
        q.pop();
        for (int k = 0; k < 4; ++k)
        {
            cv::Point2d dir = k == 0 ? e.su : k == 1 ? -e.su : k == 2 ? e.sv : -e.sv;
            cv::Point2d want = P[e.i] + dir;
            int m = -1;
            for (int j : ok)
                if (cv::norm(P[j] - want) < 0.35 * cv::norm(dir) && (m < 0 || cv::norm(P[j] - want) < cv::norm(P[m] - want))) m = j;
            if (m < 0 || at.count(m)) continue;
            double dd = cv::norm(P[m] - P[e.i]);
            if (dd < minSp || dd > maxSp) continue;
            cv::Point c = at[e.i] + (k == 0 ? cv::Point(1, 0) : k == 1 ? cv::Point(-1, 0) : k == 2 ? cv::Point(0, 1) : cv::Point(0, -1));
            if (who.count({c.x, c.y})) continue;
            at[m] = c;
            who[{c.x, c.y}] = m;
            cv::Point2d st = P[m] - P[e.i];
            if (k == 1 || k == 3) st = -st;
            q.push({m, k < 2 ? st : e.su, k < 2 ? e.sv : st});
        }
    }
    int cmin = 0, cmax = 0, rmin = 0, rmax = 0;
    for (auto& e : who) { cmin = std::min(cmin, e.first.first); cmax = std::max(cmax, e.first.first); rmin = std::min(rmin, e.first.second); rmax = std::max(rmax, e.first.second); }
    bool found = false;
    double best = 0;
    for (int r0 = rmin; r0 + nRow - 1 <= rmax; ++r0)
        for (int c0 = cmin; c0 + nCol - 1 <= cmax; ++c0)
        {
            std::vector<QIL_POINTF> win;
            cv::Point2d wc(0, 0);
            for (int r = 0; r < nRow; ++r)
                for (int c = 0; c < nCol; ++c)
                {
                    auto it = who.find({c0 + c, r0 + r});
                    if (it == who.end()) continue;
                    win.push_back({P[it->second].x, P[it->second].y});
                    wc += P[it->second];
                }
            if ((int)win.size() != need) continue;
            double dist = cv::norm(wc * (1.0 / need) - roiCen);
            if (!found || dist < best) { found = true; best = dist; out = win; }
        }
    return found;
}

// ---- cross mark: two crossing bars
struct Px { double x, y, w; };

// the bar whose direction is `ang` (radians): the window of `width` across it holding the most weight
double BarPeak(const std::vector<Px>& px, double ang, int width, double& offset)
{
    double sn = std::sin(ang), cs = std::cos(ang), lo = 1e300, hi = -1e300;
    for (auto& p : px) { double n = -p.x * sn + p.y * cs; lo = std::min(lo, n); hi = std::max(hi, n); }
    int bins = (int)(hi - lo) + 2;
    std::vector<double> h(bins, 0);
    for (auto& p : px) h[(int)(-p.x * sn + p.y * cs - lo)] += p.w;
    double sum = 0, best = -1;
    for (int i = 0; i < bins; ++i)
    {
        sum += h[i];
        if (i >= width) sum -= h[i - width];
        if (sum > best) { best = sum; offset = lo + i + 1 - width / 2.0; }
    }
    return best;
}

// a bar's centre line fitted (weighted, total least squares) to the pixels within its band, leaving
// out the crossing with the other bar; false when the bar has no arm on either side of the crossing
bool FitBar(const std::vector<Px>& px, cv::Point2d& c, cv::Point2d& d, const cv::Point2d& oc, const cv::Point2d& od, double half)
{
    cv::Point2d n(-d.y, d.x), on(-od.y, od.x);
    double sw = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0, tmin = 1e300, tmax = -1e300;
    std::vector<const Px*> sel;
    for (auto& p : px)
    {
        cv::Point2d q(p.x, p.y);
        if (std::fabs((q - c).dot(n)) > half || std::fabs((q - oc).dot(on)) <= half) continue;
        sel.push_back(&p);
        sw += p.w; sx += p.w * p.x; sy += p.w * p.y;
    }
    if (sw <= 0) return false;
    cv::Point2d m(sx / sw, sy / sw);
    for (auto* p : sel)
    {
        double dx = p->x - m.x, dy = p->y - m.y;
        sxx += p->w * dx * dx; syy += p->w * dy * dy; sxy += p->w * dx * dy;
        double t = (cv::Point2d(p->x, p->y) - oc).dot(d);
        tmin = std::min(tmin, t); tmax = std::max(tmax, t);
    }
    double a = 0.5 * std::atan2(2 * sxy, sxx - syy);
    cv::Point2d nd(std::cos(a), std::sin(a));
    if (nd.dot(d) < 0) nd = -nd;
    c = m; d = nd;
    return tmin < -half && tmax > half;
}

bool Cross(const cv::Point2d& c1, const cv::Point2d& d1, const cv::Point2d& c2, const cv::Point2d& d2, cv::Point2d& x)
{
    double den = d1.x * d2.y - d1.y * d2.x;
    if (std::fabs(den) < 1e-9) return false;
    double t = ((c2.x - c1.x) * d2.y - (c2.y - c1.y) * d2.x) / den;
    x = c1 + d1 * t;
    return true;
}
}

// ---- the calibrate tool
QIL_API int QIL_CreateCalibrateTool(QID* toolid)
{
    *toolid = qil_add(std::make_shared<CaliTool>());
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeCalibrateTool(QID toolid) { return qil_free<CaliTool>(toolid) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM; }

// copy everything of the second tool into the first (the callers pass destination, source)
QIL_API int QIL_CalibrateToolCopy(QID toolid, QID toolidCopy)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto d = GetTool(toolid), s = GetTool(toolidCopy);
    if (!d || !s) return Q_ERR_INVALIDPARAM;
    if (d == s) return Q_ERR_SUCCESS;
    if (d->ownInput) qil_free<QilImage>(d->input);
    QID input = s->input;
    if (s->ownInput)
    {
        QilImage* img = qil_get<QilImage>(s->input);
        input = img ? qil_new_image(*img) : 0;
    }
    *d = *s;   // the model is immutable and shared
    d->input = input;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolSetInputImage(QID toolid, QID imageid, BOOL bCopyToimage)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    QilImage* img = qil_get<QilImage>(imageid);
    if (!t || !img) return Q_ERR_INVALIDPARAM;
    if (t->ownInput) qil_free<QilImage>(t->input);
    t->ownInput = bCopyToimage != 0;
    t->input = t->ownInput ? qil_new_image(*img) : imageid;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolGetInputImage(QID toolid, QID* imageid)
{
    auto t = GetTool(toolid);
    *imageid = 0;
    if (!t) return Q_ERR_INVALIDPARAM;
    if (!qil_get<QilImage>(t->input)) return Q_ERR_INVALIDPARAM;
    *imageid = t->input;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolSetParam(QID toolid, BOOL bWhite, int row, int col, int minsize, int maxsize, int minspace, int maxspace)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->white = bWhite != 0;
    t->row = row; t->col = col;
    t->minsize = minsize; t->maxsize = maxsize;
    t->minspace = minspace; t->maxspace = maxspace;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolGetParam(QID toolid, BOOL* bWhite, int* row, int* col, int* minsize, int* maxsize, int* minspace, int* maxspace)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    *bWhite = t->white;
    *row = t->row; *col = t->col;
    *minsize = t->minsize; *maxsize = t->maxsize;
    *minspace = t->minspace; *maxspace = t->maxspace;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolSetLineaParam(QID toolid, BOOL bEnable, int nImageWidth, int nCorrectPixelBufLen, const int* pCorrectPixelBuf, const double* pCorrectLinearBuf)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t || nCorrectPixelBufLen < 0 || (nCorrectPixelBufLen > 0 && (!pCorrectPixelBuf || !pCorrectLinearBuf))) return Q_ERR_INVALIDPARAM;
    t->linOn = bEnable != 0;
    t->linWidth = nImageWidth;
    t->linPix.assign(pCorrectPixelBuf, pCorrectPixelBuf + nCorrectPixelBufLen);
    t->linVal.assign(pCorrectLinearBuf, pCorrectLinearBuf + nCorrectPixelBufLen);
    BuildModel(*t);
    return Q_ERR_SUCCESS;
}

// the table goes into the caller's buffers (as many entries as *nCorrectPixelBufLen says when it is
// set on the way in); *nCorrectPixelBufLen comes back as the table's length
QIL_API int QIL_CalibrateToolGetLineaParam(QID toolid, BOOL* bEnable, int* nImageWidth, int* nCorrectPixelBufLen, int* pCorrectPixelBuf, double* pCorrectLinearBuf)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    int n = (int)t->linPix.size(), room = *nCorrectPixelBufLen > 0 ? std::min(*nCorrectPixelBufLen, n) : n;
    *bEnable = t->linOn;
    *nImageWidth = t->linWidth;
    *nCorrectPixelBufLen = n;
    for (int i = 0; i < room; ++i)
    {
        if (pCorrectPixelBuf) pCorrectPixelBuf[i] = t->linPix[i];
        if (pCorrectLinearBuf) pCorrectLinearBuf[i] = t->linVal[i];
    }
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolSetSearchCaliPointRect(QID toolid, QIL_RECTF rect)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    t->search = rect;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolGetSearchCaliPointRect(QID toolid, QIL_RECTF* rect)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    *rect = t->search;
    return Q_ERR_SUCCESS;
}

// find the dot grid in the input image (within the search rectangle), order it and calibrate on it
QIL_API int QIL_CalibrateToolRun(QID toolid)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    QilImage* img = qil_get<QilImage>(t->input);
    ClearGrid(*t);
    if (!img) return Q_ERR_INVALIDPARAM;
    cv::Rect all(0, 0, img->w, img->h), r = all;
    if (t->search.w > 0 && t->search.h > 0)
        r = cv::Rect((int)std::floor(t->search.x), (int)std::floor(t->search.y), (int)std::ceil(t->search.w), (int)std::ceil(t->search.h)) & all;
    if (r.width < 3 || r.height < 3) return Q_ERR_INVALIDPARAM;
    cv::Mat grey = img->Grey();
    std::vector<cv::Point2d> dots;
    std::vector<QIL_POINTF> grid;
    if (!FindDots(grey, r, t->white != 0, t->minsize, t->maxsize, dots) ||
        !OrderGrid(dots, t->row, t->col, t->minspace, t->maxspace, cv::Point2d(r.x + r.width / 2.0, r.y + r.height / 2.0), grid))
        return Q_ERR_NOFINDGRAPH;
    // the ideal spacing: the mean distance of neighbours along the rows and along the columns
    double sh = 0, sv = 0;
    for (int i = 0; i < t->row; ++i)
        for (int j = 0; j + 1 < t->col; ++j)
            sh += std::hypot(grid[i * t->col + j + 1].x - grid[i * t->col + j].x, grid[i * t->col + j + 1].y - grid[i * t->col + j].y);
    for (int i = 0; i + 1 < t->row; ++i)
        for (int j = 0; j < t->col; ++j)
            sv += std::hypot(grid[(i + 1) * t->col + j].x - grid[i * t->col + j].x, grid[(i + 1) * t->col + j].y - grid[i * t->col + j].y);
    int hor = (int)std::lround(sh / (t->row * (t->col - 1))), ver = (int)std::lround(sv / ((t->row - 1) * t->col));
    SetGrid(*t, img->w, img->h, t->row, t->col, hor, ver, grid.data());
    return t->cali ? Q_ERR_SUCCESS : Q_ERR_NOFINDGRAPH;
}

QIL_API int QIL_CalibrateToolIsCalibrated(QID toolid, BOOL* isCalibrated)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    *isCalibrated = t && t->cali;
    return t ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_CalibrateToolGetResultsCount(QID toolid, int* nRow, int* nCol)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    *nRow = t->gRow;
    *nCol = t->gCol;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolGetResultByIndex(QID toolid, int nRow, int nCol, QIL_POINTF* pt)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t || nRow < 0 || nCol < 0 || nRow >= t->gRow || nCol >= t->gCol) return Q_ERR_INVALIDPARAM;
    *pt = t->pts[nRow * t->gCol + nCol];
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CalibrateToolGetPointDist(QID toolid, int* nHorDist, int* nVerDist)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    if (!t->cali) return Q_ERR_NOFINDGRAPH;
    *nHorDist = t->hor;
    *nVerDist = t->ver;
    return Q_ERR_SUCCESS;
}

// calibration from a given grid, ordered row by row: ptCircleCenter[col + row*nCol]
QIL_API int QIL_SetImageCorrectParam(QID toolid, int nImageHeight, int nImageWidth, int nRow, int nCol, int nHorDist, int nVerDist, const QIL_POINTF* ptCircleCenter)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto t = GetTool(toolid);
    if (!t || nRow < 2 || nCol < 2 || nHorDist <= 0 || nVerDist <= 0 || !ptCircleCenter) return Q_ERR_INVALIDPARAM;
    SetGrid(*t, nImageWidth, nImageHeight, nRow, nCol, nHorDist, nVerDist, ptCircleCenter);
    return t->cali ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM;
}

// a distorted pixel point to its corrected position (linearity along X, then the ideal grid)
QIL_API int QIL_CalibrateToolCaliPoint(QID toolid, QIL_POINTF* pt)
{
    auto t = GetTool(toolid);
    if (!t) return Q_ERR_INVALIDPARAM;
    std::shared_ptr<const CaliModel> md;
    {
        std::lock_guard<std::recursive_mutex> lk(qil_mutex());
        md = t->model;
    }
    if (!md) return Q_ERR_NOFINDGRAPH;
    md->Point(*pt);
    return Q_ERR_SUCCESS;
}

bool qil_cali_correct(QID tool, QilImage& img)
{
    auto t = GetTool(tool);
    if (!t) return false;
    std::shared_ptr<const CaliModel> md;
    {
        std::lock_guard<std::recursive_mutex> lk(qil_mutex());
        md = t->model;
    }
    if (!md) return false;
    md->Image(img);
    return true;
}

// the whole image corrected in place
QIL_API int QIL_CalibrateToolCaliImage(QID toolid, QID image)
{
    QilImage* img = qil_get<QilImage>(image);
    if (!GetTool(toolid) || !img) return Q_ERR_INVALIDPARAM;
    return qil_cali_correct(toolid, *img) ? Q_ERR_SUCCESS : Q_ERR_NOFINDGRAPH;
}

// a USERDEF camera with the tool mounted gives corrected frames (camera.cpp does the mounting)
QIL_API int QIL_CalibrateToolMountToCamera(QID toolid, QID idCamera)
{
    if (!GetTool(toolid) || !qil_camera_set_cali) return Q_ERR_INVALIDPARAM;
    return qil_camera_set_cali(idCamera, toolid) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_CalibrateToolUnMountToCamera(QID toolid, QID idCamera)
{
    if (!GetTool(toolid) || !qil_camera_set_cali) return Q_ERR_INVALIDPARAM;
    return qil_camera_set_cali(idCamera, 0) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM;
}

// ---- cross mark: centre (image coordinates) and angle (degrees, of the bar nearer the X axis, in
// (-45, 45], counter-clockwise on screen as QIL_VectorRotate and QIL_GetVectorAngle turn) of two
// crossing bars in roi
QIL_API int QIL_SearchCrossLine(QID imageid, QIL_RECT roi, int nMaxLineWidth, int nMaxLineLength, BOOL bWhiteOnBlack, QIL_POINTF* ptCen, double* fAng)
{
    QilImage* img = qil_get<QilImage>(imageid);
    if (!img || nMaxLineWidth <= 0) return Q_ERR_INVALIDPARAM;
    cv::Rect r = cv::Rect(roi.x, roi.y, roi.w, roi.h) & cv::Rect(0, 0, img->w, img->h);
    if (r.width < 3 || r.height < 3) return Q_ERR_INVALIDPARAM;
    cv::Mat g = img->Grey()(r), bin, lab, st, cc;
    bool white = bWhiteOnBlack != 0;
    double t = cv::threshold(g, bin, 0, 255, (white ? cv::THRESH_BINARY : cv::THRESH_BINARY_INV) | cv::THRESH_OTSU);
    double hi = cv::mean(g, g > t)[0], lo = cv::mean(g, g <= t)[0];
    if (hi - lo < 1) return Q_ERR_NOFINDGRAPH;
    // the mark: the largest blob, with its grey edge
    int n = cv::connectedComponentsWithStats(bin, lab, st, cc, 8, CV_32S), big = 0;
    for (int i = 1; i < n; ++i)
        if (big == 0 || st.at<int>(i, cv::CC_STAT_AREA) > st.at<int>(big, cv::CC_STAT_AREA)) big = i;
    if (big == 0) return Q_ERR_NOFINDGRAPH;
    cv::Mat mask = lab == big;
    cv::dilate(mask, mask, cv::Mat());
    std::vector<Px> px;
    for (int y = 0; y < g.rows; ++y)
        for (int x = 0; x < g.cols; ++x)
            if (mask.at<uint8_t>(y, x))
            {
                double v = g.at<uint8_t>(y, x);
                double w = std::min(1.0, std::max(0.0, (white ? v - lo : hi - v) / (hi - lo)));
                if (w > 0) px.push_back({(double)x, (double)y, w});
            }
    // the two bar directions: the pair of perpendicular directions whose bars hold the most weight
    double bestA = 0, best = -1, off1 = 0, off2 = 0;
    for (int k = 0; k < 90; ++k)
    {
        double a = k * CV_PI / 180, o1, o2;
        double s = BarPeak(px, a, nMaxLineWidth, o1) + BarPeak(px, a + CV_PI / 2, nMaxLineWidth, o2);
        if (s > best) { best = s; bestA = a; }
    }
    double a1 = bestA, a2 = bestA + CV_PI / 2, b1 = -1, b2 = -1;
    for (int k = -20; k <= 20; ++k)
    {
        double o, s1 = BarPeak(px, bestA + k * CV_PI / 3600, nMaxLineWidth, o);
        if (s1 > b1) { b1 = s1; a1 = bestA + k * CV_PI / 3600; off1 = o; }
        double s2 = BarPeak(px, bestA + CV_PI / 2 + k * CV_PI / 3600, nMaxLineWidth, o);
        if (s2 > b2) { b2 = s2; a2 = bestA + CV_PI / 2 + k * CV_PI / 3600; off2 = o; }
    }
    cv::Point2d d1(std::cos(a1), std::sin(a1)), d2(std::cos(a2), std::sin(a2));
    cv::Point2d c1 = cv::Point2d(-d1.y, d1.x) * off1, c2 = cv::Point2d(-d2.y, d2.x) * off2, cen;
    double half = nMaxLineWidth / 2.0 + 1;
    // fit both centre lines, then again with only the pixels of the mark (within half its length)
    for (int pass = 0; pass < 3; ++pass)
    {
        cv::Point2d c1Before = c1, d1Before = d1;
        if (!FitBar(px, c1, d1, c2, d2, half) || !FitBar(px, c2, d2, c1Before, d1Before, half) || !Cross(c1, d1, c2, d2, cen))
            return Q_ERR_NOFINDGRAPH;
        if (nMaxLineLength > 0)
        {
            double rr = nMaxLineLength / 2.0 + nMaxLineWidth;
            std::vector<Px> keep;
            for (auto& p : px)
                if (std::hypot(p.x - cen.x, p.y - cen.y) <= rr) keep.push_back(p);
            px.swap(keep);
        }
    }
    // the bar nearer the X axis gives the angle
    double g1 = std::atan2(-d1.y, d1.x) * 180 / CV_PI, g2 = std::atan2(-d2.y, d2.x) * 180 / CV_PI;
    auto fold = [](double a) { while (a > 90) a -= 180; while (a <= -90) a += 180; return a; };
    g1 = fold(g1); g2 = fold(g2);
    double ang = std::fabs(g1) <= std::fabs(g2) ? g1 : g2;
    if (ang <= -45) ang += 90;
    ptCen->x = cen.x + r.x;
    ptCen->y = cen.y + r.y;
    *fAng = ang;
    return Q_ERR_SUCCESS;
}
