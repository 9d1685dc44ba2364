// Stand-in for the native imaging library "QIL": contours, i.e. sets of polylines (curves), each with a
// colour (0x00BBGGRR) and a pick flag. See qil.h (QilContour).
#include "qil.h"
#include <algorithm>

static QilContour* Cont(QID id) { return qil_get<QilContour>(id); }

QIL_API int QIL_CreateContour(QID* contourid, int clr)
{
    auto c = std::make_shared<QilContour>();
    c->clr = clr;
    *contourid = qil_add(c);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeContour(QID contourid) { return qil_free<QilContour>(contourid) ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM; }

QIL_API int QIL_ContourGetCopy(QID contourid, QID* copyContourid)
{
    QilContour* c = Cont(contourid);
    if (!c) return Q_ERR_INVALIDPARAM;
    *copyContourid = qil_add(std::make_shared<QilContour>(*c));
    return Q_ERR_SUCCESS;
}

// shift every point by (x, y)
QIL_API int QIL_ContourMove(QID contourid, double x, double y)
{
    QilContour* c = Cont(contourid);
    if (!c) return Q_ERR_INVALIDPARAM;
    for (auto& cv : c->curves)
        for (auto& p : cv.pts) { p.x += x; p.y += y; }
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_ContourAddCurve(QID contourid, const QIL_POINTF* ptBuf, int ptNum, int clr)
{
    QilContour* c = Cont(contourid);
    if (!c || ptNum < 0 || (ptNum > 0 && !ptBuf)) return Q_ERR_INVALIDPARAM;
    QilCurve cv;
    cv.pts.assign(ptBuf, ptBuf + ptNum);
    cv.clr = clr;
    c->curves.push_back(cv);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_ContourGetCurveCount(QID contourid, int* nCount)
{
    QilContour* c = Cont(contourid);
    if (!c) return Q_ERR_INVALIDPARAM;
    *nCount = (int)c->curves.size();
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_ContourGetCurvePtNum(QID contourid, int nCurveIndex, int* nPtNum)
{
    QilContour* c = Cont(contourid);
    if (!c || nCurveIndex < 0 || nCurveIndex >= (int)c->curves.size()) return Q_ERR_INVALIDPARAM;
    *nPtNum = (int)c->curves[nCurveIndex].pts.size();
    return Q_ERR_SUCCESS;
}

// the points of a curve as (x, y) pairs (C# double[n, 2]), at most nMaxPtNum of them
QIL_API int QIL_ContourGetCurvePtBuf(QID contourid, int nCurveIndex, double* ptBuf, int nMaxPtNum)
{
    QilContour* c = Cont(contourid);
    if (!c || nCurveIndex < 0 || nCurveIndex >= (int)c->curves.size() || !ptBuf) return Q_ERR_INVALIDPARAM;
    const auto& pts = c->curves[nCurveIndex].pts;
    int n = std::min((int)pts.size(), nMaxPtNum);
    for (int i = 0; i < n; ++i) { ptBuf[2 * i] = pts[i].x; ptBuf[2 * i + 1] = pts[i].y; }
    return Q_ERR_SUCCESS;
}

// does the segment a-b pass through the box [x0,x1]x[y0,y1] (Liang-Barsky clipping)
static bool SegmentInBox(QIL_POINTF a, QIL_POINTF b, double x0, double y0, double x1, double y1)
{
    double t0 = 0, t1 = 1, dx = b.x - a.x, dy = b.y - a.y;
    double p[4] = {-dx, dx, -dy, dy}, q[4] = {a.x - x0, x1 - a.x, a.y - y0, y1 - a.y};
    for (int i = 0; i < 4; ++i)
    {
        if (p[i] == 0) { if (q[i] < 0) return false; continue; }
        double t = q[i] / p[i];
        if (p[i] < 0) t0 = std::max(t0, t); else t1 = std::min(t1, t);
        if (t0 > t1) return false;
    }
    return true;
}

// pick the curves that pass through the box pt1-pt2 widened by dPickTol on every side (a click is a box of
// size 0). No key: the picked curves become exactly those hit; Ctrl: the hit curves toggle; Shift: the hit
// curves are added. Q_ERR_NOFINDGRAPH when no curve is hit.
QIL_API int QIL_ContourPickCurveByBox(QID contourid, QIL_POINTF pt1, QIL_POINTF pt2, double dPickTol, BOOL bCtrl, BOOL bShift)
{
    QilContour* c = Cont(contourid);
    if (!c) return Q_ERR_INVALIDPARAM;
    double x0 = std::min(pt1.x, pt2.x) - dPickTol, x1 = std::max(pt1.x, pt2.x) + dPickTol;
    double y0 = std::min(pt1.y, pt2.y) - dPickTol, y1 = std::max(pt1.y, pt2.y) + dPickTol;
    int hits = 0;
    for (auto& cv : c->curves)
    {
        bool hit = false;
        for (size_t i = 0; i < cv.pts.size() && !hit; ++i)
            hit = SegmentInBox(cv.pts[i], cv.pts[i + 1 < cv.pts.size() ? i + 1 : i], x0, y0, x1, y1);
        hits += hit;
        if (bCtrl) cv.picked = cv.picked != hit;
        else if (bShift) cv.picked = cv.picked || hit;
        else cv.picked = hit;
    }
    return hits ? Q_ERR_SUCCESS : Q_ERR_NOFINDGRAPH;
}

QIL_API int QIL_ContourClearPickFlag(QID contourid)
{
    QilContour* c = Cont(contourid);
    if (!c) return Q_ERR_INVALIDPARAM;
    for (auto& cv : c->curves) cv.picked = false;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_ContourDeletePickCurve(QID contourid)
{
    QilContour* c = Cont(contourid);
    if (!c) return Q_ERR_INVALIDPARAM;
    c->curves.erase(std::remove_if(c->curves.begin(), c->curves.end(), [](const QilCurve& cv) { return cv.picked; }), c->curves.end());
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_ContourGetPickCurveCount(QID contourid, int* nCount)
{
    QilContour* c = Cont(contourid);
    if (!c) return Q_ERR_INVALIDPARAM;
    *nCount = (int)std::count_if(c->curves.begin(), c->curves.end(), [](const QilCurve& cv) { return cv.picked; });
    return Q_ERR_SUCCESS;
}
