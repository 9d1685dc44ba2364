// Stand-in for the native imaging library "QIL": the 2-D geometry helpers (vector rotation, distance,
// vector angle, polyline fitting). Angles in radians; a positive angle turns counter-clockwise as seen on
// the screen (image y pointing down), as in image.cpp. See qil.h.
#include "qil.h"
#include <cmath>

QIL_API void QIL_VectorRotate(QIL_POINTF* pPt, double fRadAngle)
{
    double c = std::cos(fRadAngle), s = std::sin(fRadAngle), x = pPt->x, y = pPt->y;
    pPt->x = x * c + y * s;
    pPt->y = -x * s + y * c;
}

QIL_API double QIL_GetDistance(QIL_POINTF p1, QIL_POINTF p2) { return std::hypot(p2.x - p1.x, p2.y - p1.y); }

// the direction of v, in (-pi, pi]
QIL_API double QIL_GetVectorAngle(QIL_POINTF v) { return std::atan2(-v.y, v.x); }

// Douglas-Peucker: keep the point farthest from the chord first..last while it lies more than dTol away
static void Simplify(const QIL_POINTF* p, int first, int last, double dTol, std::vector<bool>& keep)
{
    double dx = p[last].x - p[first].x, dy = p[last].y - p[first].y, len = std::hypot(dx, dy);
    double best = -1;
    int idx = -1;
    for (int i = first + 1; i < last; ++i)
    {
        double d = len > 0 ? std::fabs(dy * (p[i].x - p[first].x) - dx * (p[i].y - p[first].y)) / len
                           : std::hypot(p[i].x - p[first].x, p[i].y - p[first].y);
        if (d > best) { best = d; idx = i; }
    }
    if (idx < 0 || best <= dTol) return;
    keep[idx] = true;
    Simplify(p, first, idx, dTol, keep);
    Simplify(p, idx, last, dTol, keep);
}

// the polyline ptBuf simplified so that no dropped point lies farther than dTol from the kept one;
// at most nMaxFitPointCount points are written
QIL_API int QIL_FittingCurve(const QIL_POINTF* ptBuf, int nPtCount, double dTol, double* ptFitBufX, double* ptFitBufY,
                             int nMaxFitPointCount, int* nFitPointCount)
{
    if (!ptBuf || nPtCount <= 0 || dTol < 0) return Q_ERR_INVALIDPARAM;
    std::vector<bool> keep(nPtCount, false);
    keep[0] = keep[nPtCount - 1] = true;
    Simplify(ptBuf, 0, nPtCount - 1, dTol, keep);
    int n = 0;
    for (int i = 0; i < nPtCount && n < nMaxFitPointCount; ++i)
        if (keep[i]) { ptFitBufX[n] = ptBuf[i].x; ptFitBufY[n] = ptBuf[i].y; ++n; }
    *nFitPointCount = n;
    return Q_ERR_SUCCESS;
}
