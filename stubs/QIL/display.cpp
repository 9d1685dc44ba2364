// Stand-in for the native imaging library "QIL": the display entries. A display keeps a window size,
// the image it shows (its own copy or a reference to the caller's image), a zoom (image pixels per
// window pixel) with the image point at the window's top-left, a list of static graphics, and the
// interactive shapes (rect, circle, rotated rect, axes, curve, contour) with their nodes, selection and
// dragging by hit-testing nodes. A display mounted on a camera takes the camera's frames while live.
// QIL_ShowDisplayToDC draws nothing. See qil.h.
#include "qil.h"
#include <algorithm>
#include <cmath>

namespace
{
// node types of the interactive shapes (QilDll.cs NODE_TYPE_*)
enum { NODE_UP = 0, NODE_DOWN = 1, NODE_LEFT = 2, NODE_RIGHT = 3, NODE_RT = 4, NODE_RB = 5, NODE_LB = 6, NODE_LT = 7,
       NODE_MOVE = 8, NODE_DRAG = 9, NODE_CROSS = 10, NODE_ARC = 11, NODE_BODY = -1 };
// cursors (QilDll.cs QIL_CURSOR)
enum { CUR_ARROW = 0, CUR_MOVE = 1, CUR_ROTATE = 2, CUR_LEFT = 3, CUR_RIGHT = 4, CUR_UP = 5, CUR_DOWN = 6,
       CUR_LT = 7, CUR_RT = 8, CUR_LB = 9, CUR_RB = 10, CUR_DRAGMOVE = 11 };
// graphic types (QilDll.cs GRAPHTYPE_*); a contour has none of its own
enum { GT_CONTOUR = 0, GT_RECT = 1, GT_CIRCLE = 2, GT_AXISXY = 4, GT_CURVE = 5, GT_AFFINERECT = 6 };
const int ATTRIB_DISABLE_CHANGESIZE = 0x01, ATTRIB_DISABLE_ROTATE = 0x02;
const double HIT_TOL_WND = 6;   // hit tolerance, in window pixels

typedef std::vector<QIL_POINTF> Poly;

QIL_POINTF P(double x, double y) { QIL_POINTF p; p.x = x; p.y = y; return p; }

// Angles are degrees, counter-clockwise as seen on the screen (image y points down): the local x axis
// of a rotated shape runs along (cos a, -sin a) in the image, its local y axis along (sin a, cos a).
QIL_POINTF Ex(double deg) { double a = deg * CV_PI / 180; return P(cos(a), -sin(a)); }
QIL_POINTF Ey(double deg) { double a = deg * CV_PI / 180; return P(sin(a), cos(a)); }
QIL_POINTF Local(QIL_POINTF c, double deg, double u, double v)
{
    QIL_POINTF ex = Ex(deg), ey = Ey(deg);
    return P(c.x + u * ex.x + v * ey.x, c.y + u * ex.y + v * ey.y);
}
double Dist(QIL_POINTF a, QIL_POINTF b) { return std::hypot(a.x - b.x, a.y - b.y); }
double SegDist(QIL_POINTF p, QIL_POINTF a, QIL_POINTF b)
{
    double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
    double t = l2 > 0 ? ((p.x - a.x) * dx + (p.y - a.y) * dy) / l2 : 0;
    t = std::max(0.0, std::min(1.0, t));
    return Dist(p, P(a.x + t * dx, a.y + t * dy));
}
double PolyDist(QIL_POINTF p, const Poly& c)
{
    double d = 1e300;
    if (c.size() == 1) d = Dist(p, c[0]);
    for (size_t i = 1; i < c.size(); ++i) d = std::min(d, SegDist(p, c[i - 1], c[i]));
    return d;
}

Poly RectPoly(QIL_RECTF r, double deg)
{
    QIL_POINTF c = P(r.x + r.w / 2, r.y + r.h / 2);
    return { Local(c, deg, -r.w / 2, -r.h / 2), Local(c, deg, r.w / 2, -r.h / 2), Local(c, deg, r.w / 2, r.h / 2),
             Local(c, deg, -r.w / 2, r.h / 2), Local(c, deg, -r.w / 2, -r.h / 2) };
}
Poly CirclePoly(QIL_POINTF c, double r)
{
    Poly p;
    for (int i = 0; i <= 100; ++i) p.push_back(P(c.x + r * cos(i * 2 * CV_PI / 100), c.y + r * sin(i * 2 * CV_PI / 100)));
    return p;
}
std::vector<Poly> AxisPolys(QIL_POINTF o, double xLen, double yLen, double deg)
{
    return { { o, Local(o, deg, xLen, 0) }, { o, Local(o, deg, 0, yLen) } };
}

struct StaticGraphic
{
    int clr = 0;
    std::vector<Poly> curves;
    std::vector<int> curveClr;
    std::string text;       // a text graphic has no curves
    QIL_POINTF base{0, 0};
    int fontHeight = 0;
};

struct Shape
{
    int type = GT_RECT;
    std::string name;
    int clr = 0, attrib = 0;
    QIL_RECTF rect{0, 0, 0, 0};     // rect, rotated rect (x, y = top-left before the rotation about the centre)
    double ang = 0;                 // rotated rect, axes
    QIL_POINTF pt{0, 0};            // circle centre, axes origin
    double r = 0, xLen = 0, yLen = 0;
    Poly curve;
    QID contour = 0;                // contour: the display's own copy
    Poly nodes;                     // contour: the nodes given by the caller
    std::vector<int> nodeTypes;
    bool selected = false;
};

struct Drag
{
    bool on = false;
    size_t shape = 0;
    int node = -1;                  // index in the shape's nodes, -1 = the body
    int nodeType = NODE_BODY;
    QIL_POINTF start{0, 0}, nodeStart{0, 0}, to{0, 0};
    Shape orig;                     // the shape as the drag began
    bool hasCopy = false;           // contour: the dragged copy handed back by the caller
    QilContour copy;
    Poly copyNodes;
    std::vector<int> copyTypes;
};

struct Display
{
    int wndW = 0, wndH = 0;
    QID image = 0;
    bool ownImage = false;
    bool live = false;
    QID camera = 0;
    double scale = 1, left = 0, top = 0;    // image = (left, top) + window * scale
    std::vector<StaticGraphic> graphics;
    std::vector<Shape> shapes;
    Drag drag;
};

Display* Get(QID id) { return qil_get<Display>(id); }

QIL_POINTF WndToImage(const Display& d, QIL_POINTF w) { return P(d.left + w.x * d.scale, d.top + w.y * d.scale); }

void ZoomAboutCentre(Display& d, double s)
{
    QIL_POINTF c = WndToImage(d, P(d.wndW / 2.0, d.wndH / 2.0));
    d.scale = s;
    d.left = c.x - d.wndW / 2.0 * s;
    d.top = c.y - d.wndH / 2.0 * s;
}

void DropImage(Display& d)
{
    if (d.ownImage) qil_free<QilImage>(d.image);
    d.image = 0;
    d.ownImage = false;
}

void ClearShapes(Display& d)
{
    for (auto& s : d.shapes)
        if (s.contour) qil_free<QilContour>(s.contour);
    d.shapes.clear();
    d.drag = Drag();
}

// the nodes of a shape, with their types, from its geometry (a contour keeps the caller's nodes)
void Nodes(const Shape& s, Poly& pts, std::vector<int>& types)
{
    pts.clear(); types.clear();
    auto add = [&](QIL_POINTF p, int t) { pts.push_back(p); types.push_back(t); };
    bool size = !(s.attrib & ATTRIB_DISABLE_CHANGESIZE), rot = !(s.attrib & ATTRIB_DISABLE_ROTATE);
    switch (s.type)
    {
    case GT_RECT:
    case GT_AFFINERECT:
    {
        double a = s.type == GT_RECT ? 0 : s.ang, w = s.rect.w / 2, h = s.rect.h / 2;
        QIL_POINTF c = P(s.rect.x + w, s.rect.y + h);
        add(c, NODE_MOVE);
        if (size)
        {
            add(Local(c, a, -w, -h), NODE_LT); add(Local(c, a, 0, -h), NODE_UP); add(Local(c, a, w, -h), NODE_RT);
            add(Local(c, a, w, 0), NODE_RIGHT); add(Local(c, a, w, h), NODE_RB); add(Local(c, a, 0, h), NODE_DOWN);
            add(Local(c, a, -w, h), NODE_LB); add(Local(c, a, -w, 0), NODE_LEFT);
        }
        if (s.type == GT_AFFINERECT && rot) add(Local(c, a, w + std::max(w, h) / 2, 0), NODE_ARC);
        break;
    }
    case GT_CIRCLE:
        add(s.pt, NODE_MOVE);
        if (size)
        {
            add(P(s.pt.x + s.r, s.pt.y), NODE_RIGHT); add(P(s.pt.x, s.pt.y + s.r), NODE_DOWN);
            add(P(s.pt.x - s.r, s.pt.y), NODE_LEFT); add(P(s.pt.x, s.pt.y - s.r), NODE_UP);
        }
        break;
    case GT_AXISXY:
        add(s.pt, NODE_DRAG);
        if (size || rot) add(Local(s.pt, s.ang, s.xLen, 0), NODE_ARC);
        if (size) add(Local(s.pt, s.ang, 0, s.yLen), NODE_DOWN);
        break;
    case GT_CURVE:
        for (auto& p : s.curve) add(p, NODE_DRAG);
        break;
    default:
        pts = s.nodes; types = s.nodeTypes;
        break;
    }
}

// is the point on the shape's body (inside it, or near its lines)?
bool OnBody(const Shape& s, QIL_POINTF p, double tol)
{
    switch (s.type)
    {
    case GT_RECT:
    case GT_AFFINERECT:
    {
        double a = s.type == GT_RECT ? 0 : s.ang;
        QIL_POINTF c = P(s.rect.x + s.rect.w / 2, s.rect.y + s.rect.h / 2), ex = Ex(a), ey = Ey(a);
        double u = (p.x - c.x) * ex.x + (p.y - c.y) * ex.y, v = (p.x - c.x) * ey.x + (p.y - c.y) * ey.y;
        return std::fabs(u) <= s.rect.w / 2 + tol && std::fabs(v) <= s.rect.h / 2 + tol;
    }
    case GT_CIRCLE:
        return Dist(p, s.pt) <= s.r + tol;
    case GT_AXISXY:
        for (auto& c : AxisPolys(s.pt, s.xLen, s.yLen, s.ang))
            if (PolyDist(p, c) <= tol) return true;
        return false;
    case GT_CURVE:
        return PolyDist(p, s.curve) <= tol;
    default:
    {
        QilContour* c = qil_get<QilContour>(s.contour);
        if (c)
            for (auto& cv : c->curves)
                if (PolyDist(p, cv.pts) <= tol) return true;
        return false;
    }
    }
}

// the nearest node within the tolerance, or -1
int HitNode(const Shape& s, QIL_POINTF p, double tol)
{
    Poly pts; std::vector<int> types;
    Nodes(s, pts, types);
    int best = -1;
    double bestD = tol;
    for (size_t i = 0; i < pts.size(); ++i)
    {
        double d = Dist(p, pts[i]);
        if (d <= bestD) { bestD = d; best = (int)i; }
    }
    return best;
}

int Cursor(int nodeType)
{
    switch (nodeType)
    {
    case NODE_UP: return CUR_UP;
    case NODE_DOWN: return CUR_DOWN;
    case NODE_LEFT: return CUR_LEFT;
    case NODE_RIGHT: return CUR_RIGHT;
    case NODE_RT: return CUR_RT;
    case NODE_RB: return CUR_RB;
    case NODE_LB: return CUR_LB;
    case NODE_LT: return CUR_LT;
    case NODE_MOVE: case NODE_CROSS: case NODE_BODY: return CUR_MOVE;
    case NODE_DRAG: return CUR_DRAGMOVE;
    case NODE_ARC: return CUR_ROTATE;
    }
    return CUR_ARROW;
}

// the drag a press at p would start on the selected shapes, topmost first: a node, else the body
// (a contour moves only by its nodes: its owner reshapes it)
bool FindDrag(const Display& d, QIL_POINTF p, size_t& shape, int& node, int& nodeType)
{
    double tol = HIT_TOL_WND * d.scale;
    for (size_t i = d.shapes.size(); i-- > 0;)
    {
        const Shape& s = d.shapes[i];
        if (!s.selected) continue;
        int n = HitNode(s, p, tol);
        if (n >= 0)
        {
            Poly pts; std::vector<int> types;
            Nodes(s, pts, types);
            shape = i; node = n; nodeType = types[n];
            return true;
        }
        if (s.type != GT_CONTOUR && OnBody(s, p, tol))
        {
            shape = i; node = -1; nodeType = NODE_BODY;
            return true;
        }
    }
    return false;
}

// a rect (rotated by deg) with the local extents [u0,u1] x [v0,v1] about the old centre c
QIL_RECTF RectFromLocal(QIL_POINTF c, double deg, double u0, double u1, double v0, double v1)
{
    QIL_POINTF nc = Local(c, deg, (u0 + u1) / 2, (v0 + v1) / 2);
    double w = std::fabs(u1 - u0), h = std::fabs(v1 - v0);
    QIL_RECTF r; r.x = nc.x - w / 2; r.y = nc.y - h / 2; r.w = w; r.h = h;
    return r;
}

// reshape the dragged shape: its node (or body) follows the mouse from where the drag began
void ApplyDrag(Display& d, QIL_POINTF to)
{
    Drag& g = d.drag;
    Shape& s = d.shapes[g.shape];
    const Shape& o = g.orig;
    double dx = to.x - g.start.x, dy = to.y - g.start.y;
    QIL_POINTF q = P(g.nodeStart.x + dx, g.nodeStart.y + dy);   // where the node goes
    auto move = [&]()
    {
        s.rect.x = o.rect.x + dx; s.rect.y = o.rect.y + dy;
        s.pt = P(o.pt.x + dx, o.pt.y + dy);
        for (size_t i = 0; i < s.curve.size(); ++i) s.curve[i] = P(o.curve[i].x + dx, o.curve[i].y + dy);
    };
    switch (s.type)
    {
    case GT_RECT:
    case GT_AFFINERECT:
    {
        double a = s.type == GT_RECT ? 0 : o.ang, w = o.rect.w / 2, h = o.rect.h / 2;
        QIL_POINTF c = P(o.rect.x + w, o.rect.y + h), ex = Ex(a), ey = Ey(a);
        double u = (q.x - c.x) * ex.x + (q.y - c.y) * ex.y, v = (q.x - c.x) * ey.x + (q.y - c.y) * ey.y;
        double u0 = -w, u1 = w, v0 = -h, v1 = h;
        switch (g.nodeType)
        {
        case NODE_UP: v0 = v; break;
        case NODE_DOWN: v1 = v; break;
        case NODE_LEFT: u0 = u; break;
        case NODE_RIGHT: u1 = u; break;
        case NODE_LT: u0 = u; v0 = v; break;
        case NODE_RT: u1 = u; v0 = v; break;
        case NODE_LB: u0 = u; v1 = v; break;
        case NODE_RB: u1 = u; v1 = v; break;
        case NODE_ARC: s.ang = atan2(-(q.y - c.y), q.x - c.x) * 180 / CV_PI; return;
        default: move(); return;
        }
        s.rect = RectFromLocal(c, a, std::min(u0, u1), std::max(u0, u1), std::min(v0, v1), std::max(v0, v1));
        break;
    }
    case GT_CIRCLE:
        if (g.nodeType == NODE_MOVE || g.nodeType == NODE_BODY) move();
        else s.r = Dist(q, o.pt);
        break;
    case GT_AXISXY:
        if (g.nodeType == NODE_ARC)
        {
            if (!(s.attrib & ATTRIB_DISABLE_ROTATE)) s.ang = atan2(-(q.y - o.pt.y), q.x - o.pt.x) * 180 / CV_PI;
            if (!(s.attrib & ATTRIB_DISABLE_CHANGESIZE)) s.xLen = Dist(q, o.pt);
        }
        else if (g.nodeType == NODE_DOWN)
        {
            QIL_POINTF ey = Ey(o.ang);
            s.yLen = std::fabs((q.x - o.pt.x) * ey.x + (q.y - o.pt.y) * ey.y);
        }
        else move();
        break;
    case GT_CURVE:
        if (g.node >= 0) s.curve[g.node] = q;
        else move();
        break;
    default:
        break;  // a contour is reshaped by its owner (QIL_DisplayInteractiveGraphicsSetDragContourCopy)
    }
}

int FindShape(const Display& d, const std::string& name)
{
    for (size_t i = 0; i < d.shapes.size(); ++i)
        if (d.shapes[i].name == name) return (int)i;
    return -1;
}

// add a shape, replacing one of the same name
void AddShape(Display& d, Shape s)
{
    d.drag = Drag();
    int i = s.name.empty() ? -1 : FindShape(d, s.name);
    if (i < 0) { d.shapes.push_back(s); return; }
    if (d.shapes[i].contour) qil_free<QilContour>(d.shapes[i].contour);
    d.shapes[i] = s;
}

Poly Points(const double* buf, int n)
{
    Poly p;
    for (int i = 0; i < n; ++i) p.push_back(P(buf[2 * i], buf[2 * i + 1]));
    return p;
}

void AddStatic(Display& d, int clr, std::vector<Poly> curves)
{
    StaticGraphic g;
    g.clr = clr;
    g.curves = curves;
    g.curveClr.assign(curves.size(), clr);
    d.graphics.push_back(g);
}
}

#define DISPLAY(id) std::lock_guard<std::recursive_mutex> lk(qil_mutex()); Display* d = Get(id); if (!d) return Q_ERR_INVALIDPARAM

// ---- display, size, image, live
QIL_API int QIL_CreateDisplay(QID* id, int w, int h)
{
    if (!id || w < 0 || h < 0) return Q_ERR_INVALIDPARAM;
    auto d = std::make_shared<Display>();
    d->wndW = w; d->wndH = h;
    *id = qil_add(d);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeDisplay(QID id)
{
    QID camera = 0;
    {
        DISPLAY(id);
        camera = d->camera;
        DropImage(*d);
        ClearShapes(*d);
        qil_free<Display>(id);
    }
    // the camera is told outside the handle lock (it takes its own lock, and a frame in flight takes both)
    if (camera && qil_camera_set_display) qil_camera_set_display(camera, 0);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SetDisplaySize(QID id, int w, int h)
{
    DISPLAY(id);
    if (w < 0 || h < 0) return Q_ERR_INVALIDPARAM;
    d->wndW = w; d->wndH = h;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SetDisplayImage(QID id, QID image, BOOL bCopy)
{
    DISPLAY(id);
    QilImage* img = qil_get<QilImage>(image);
    if (!img) return Q_ERR_INVALIDPARAM;
    if (bCopy)
    {
        if (d->ownImage) *qil_get<QilImage>(d->image) = *img;
        else { d->image = qil_new_image(*img); d->ownImage = true; }
    }
    else if (image != d->image)
    {
        DropImage(*d);
        d->image = image;
    }
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetDisplayImage(QID id, QID* image)
{
    DISPLAY(id);
    *image = qil_get<QilImage>(d->image) ? d->image : 0;
    return *image ? Q_ERR_SUCCESS : Q_ERR_NOFINDGRAPH;
}

QIL_API int QIL_GetDisplayImageCopy(QID id, QID* image)
{
    DISPLAY(id);
    QilImage* img = qil_get<QilImage>(d->image);
    *image = img ? qil_new_image(*img) : 0;
    return img ? Q_ERR_SUCCESS : Q_ERR_NOFINDGRAPH;
}

QIL_API int QIL_StartLive(QID id) { DISPLAY(id); d->live = true; return Q_ERR_SUCCESS; }
QIL_API int QIL_StopLive(QID id) { DISPLAY(id); d->live = false; return Q_ERR_SUCCESS; }

// nothing is drawn
QIL_API int QIL_ShowDisplayToDC(QID id, void*, int, int) { DISPLAY(id); return Q_ERR_SUCCESS; }

// a camera hands its latest frame to the display mounted on it: shown while the display is live
void qil_display_frame(QID display, const QilImage& frame)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    Display* d = Get(display);
    if (!d || !d->live) return;
    if (d->ownImage) *qil_get<QilImage>(d->image) = frame;
    else { d->image = qil_new_image(frame); d->ownImage = true; }
}

QIL_API int QIL_CameraMountToDisplay(QID camera, QID display)
{
    if (!Get(display) || !qil_camera_set_display || !qil_camera_set_display(camera, display)) return Q_ERR_INVALIDPARAM;
    QID old = 0;
    {
        DISPLAY(display);
        old = d->camera;
        d->camera = camera;
    }
    if (old && old != camera) qil_camera_set_display(old, 0);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CameraUnMountToDisplay(QID camera, QID display)
{
    {
        DISPLAY(display);
        if (d->camera != camera || !qil_camera_set_display) return Q_ERR_INVALIDPARAM;
        d->camera = 0;
    }
    qil_camera_set_display(camera, 0);
    return Q_ERR_SUCCESS;
}

// ---- origin (the image point at the window's top-left), window <-> image coordinates, zoom
QIL_API int QIL_GetDisplayOrigin(QID id, QIL_POINTF* pt) { DISPLAY(id); *pt = P(d->left, d->top); return Q_ERR_SUCCESS; }
QIL_API int QIL_SetDisplayOrigin(QID id, QIL_POINTF pt) { DISPLAY(id); d->left = pt.x; d->top = pt.y; return Q_ERR_SUCCESS; }

QIL_API int QIL_SetDisplayWndCoorToImageCoor(QID id, QIL_POINTF wnd, QIL_POINTF* img)
{
    DISPLAY(id);
    *img = WndToImage(*d, wnd);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SetDisplayImageCoorToWndCoor(QID id, QIL_POINTF img, QIL_POINTF* wnd)
{
    DISPLAY(id);
    *wnd = P((img.x - d->left) / d->scale, (img.y - d->top) / d->scale);
    return Q_ERR_SUCCESS;
}

// the whole image in the window, centred
QIL_API int QIL_DisplayFitWnd(QID id)
{
    DISPLAY(id);
    QilImage* img = qil_get<QilImage>(d->image);
    if (!img) return Q_ERR_NOFINDGRAPH;
    if (d->wndW <= 0 || d->wndH <= 0) return Q_ERR_FAIL;
    d->scale = std::max((double)img->w / d->wndW, (double)img->h / d->wndH);
    d->left = (img->w - d->wndW * d->scale) / 2;
    d->top = (img->h - d->wndH * d->scale) / 2;
    return Q_ERR_SUCCESS;
}

// zoom in / out by two about the window centre
QIL_API int QIL_DisplayZoomIn(QID id) { DISPLAY(id); ZoomAboutCentre(*d, d->scale / 2); return Q_ERR_SUCCESS; }
QIL_API int QIL_DisplayZoomOut(QID id) { DISPLAY(id); ZoomAboutCentre(*d, d->scale * 2); return Q_ERR_SUCCESS; }

QIL_API int QIL_DisplayGetZoomScale(QID id, double* s) { DISPLAY(id); *s = d->scale; return Q_ERR_SUCCESS; }

QIL_API int QIL_DisplaySetZoomScale(QID id, double s)
{
    DISPLAY(id);
    if (!(s > 0)) return Q_ERR_INVALIDPARAM;
    ZoomAboutCentre(*d, s);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplaySetZoomScalePos(QID id, double s, double left, double top)
{
    DISPLAY(id);
    if (!(s > 0)) return Q_ERR_INVALIDPARAM;
    d->scale = s; d->left = left; d->top = top;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayGetZoomScalePos(QID id, double* s, double* left, double* top)
{
    DISPLAY(id);
    *s = d->scale; *left = d->left; *top = d->top;
    return Q_ERR_SUCCESS;
}

// ---- static graphics
QIL_API int QIL_DisplayStaticGraphicsClear(QID id) { DISPLAY(id); d->graphics.clear(); return Q_ERR_SUCCESS; }

QIL_API int QIL_DisplayStaticGraphicsAddRect(QID id, QIL_RECTF r, int clr) { DISPLAY(id); AddStatic(*d, clr, { RectPoly(r, 0) }); return Q_ERR_SUCCESS; }

QIL_API int QIL_DisplayStaticGraphicsAddRectAffine(QID id, QIL_RECTF r, double ang, int clr)
{
    DISPLAY(id);
    AddStatic(*d, clr, { RectPoly(r, ang) });
    return Q_ERR_SUCCESS;
}

// a cross of two lines, each reaching fLen from the centre
QIL_API int QIL_DisplayStaticGraphicsAddCrossLine(QID id, double fLen, QIL_POINTF pt, int clr)
{
    DISPLAY(id);
    AddStatic(*d, clr, { { P(pt.x - fLen, pt.y), P(pt.x + fLen, pt.y) }, { P(pt.x, pt.y - fLen), P(pt.x, pt.y + fLen) } });
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayStaticGraphicsAddAxisXY(QID id, QIL_POINTF pt, double xLen, double yLen, double ang, int clr)
{
    DISPLAY(id);
    AddStatic(*d, clr, AxisPolys(pt, xLen, yLen, ang));
    return Q_ERR_SUCCESS;
}

// points as interleaved x, y doubles (QIL_POINTF[] has the same layout)
QIL_API int QIL_DisplayStaticGraphicsAddCurve(QID id, const double* buf, int n, int clr)
{
    DISPLAY(id);
    if (!buf || n <= 0) return Q_ERR_INVALIDPARAM;
    AddStatic(*d, clr, { Points(buf, n) });
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayStaticGraphicsAddCircle(QID id, QIL_POINTF c, double r, int clr)
{
    DISPLAY(id);
    if (r < 0) return Q_ERR_INVALIDPARAM;
    AddStatic(*d, clr, { CirclePoly(c, r) });
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayStaticGraphicsAddText(QID id, const char16_t* text, QIL_POINTF base, int fontHeight, int clr)
{
    DISPLAY(id);
    StaticGraphic g;
    g.clr = clr; g.text = qil_str(text); g.base = base; g.fontHeight = fontHeight;
    d->graphics.push_back(g);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayStaticGraphicsAddContour(QID id, QID contour)
{
    DISPLAY(id);
    QilContour* c = qil_get<QilContour>(contour);
    if (!c) return Q_ERR_INVALIDPARAM;
    StaticGraphic g;
    g.clr = c->clr;
    for (auto& cv : c->curves) { g.curves.push_back(cv.pts); g.curveClr.push_back(cv.clr); }
    d->graphics.push_back(g);
    return Q_ERR_SUCCESS;
}

// every line of the static graphics (texts have none) as the curves of a new contour
QIL_API int QIL_DisplayStaticGraphicsCopyToContour(QID id, QID* contour)
{
    DISPLAY(id);
    auto c = std::make_shared<QilContour>();
    for (auto& g : d->graphics)
        for (size_t i = 0; i < g.curves.size(); ++i)
        {
            QilCurve cv;
            cv.pts = g.curves[i];
            cv.clr = g.curveClr[i];
            c->curves.push_back(cv);
        }
    if (!d->graphics.empty()) c->clr = d->graphics[0].clr;
    *contour = qil_add(c);
    return Q_ERR_SUCCESS;
}

// ---- interactive graphics
QIL_API int QIL_DisplayInteractiveGraphicsClear(QID id) { DISPLAY(id); ClearShapes(*d); return Q_ERR_SUCCESS; }

QIL_API int QIL_DisplayInteractiveGraphicsAddRect(QID id, QIL_RECTF r, int clr, const char16_t* name, int attrib)
{
    DISPLAY(id);
    Shape s; s.type = GT_RECT; s.rect = r; s.clr = clr; s.name = qil_str(name); s.attrib = attrib;
    AddShape(*d, s);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsAddCircle(QID id, QIL_POINTF c, double r, int clr, const char16_t* name, int attrib)
{
    DISPLAY(id);
    if (r < 0) return Q_ERR_INVALIDPARAM;
    Shape s; s.type = GT_CIRCLE; s.pt = c; s.r = r; s.clr = clr; s.name = qil_str(name); s.attrib = attrib;
    AddShape(*d, s);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsAddRectAffine(QID id, QIL_RECTF r, double ang, int clr, const char16_t* name, int attrib)
{
    DISPLAY(id);
    Shape s; s.type = GT_AFFINERECT; s.rect = r; s.ang = ang; s.clr = clr; s.name = qil_str(name); s.attrib = attrib;
    AddShape(*d, s);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsAddAxisXY(QID id, QIL_POINTF pt, double xLen, double yLen, double ang, int clr, const char16_t* name, int attrib)
{
    DISPLAY(id);
    Shape s; s.type = GT_AXISXY; s.pt = pt; s.xLen = xLen; s.yLen = yLen; s.ang = ang;
    s.clr = clr; s.name = qil_str(name); s.attrib = attrib;
    AddShape(*d, s);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsAddCurve(QID id, const double* buf, int n, int clr, const char16_t* name, int attrib)
{
    DISPLAY(id);
    if (!buf || n <= 0) return Q_ERR_INVALIDPARAM;
    Shape s; s.type = GT_CURVE; s.curve = Points(buf, n); s.clr = clr; s.name = qil_str(name); s.attrib = attrib;
    AddShape(*d, s);
    return Q_ERR_SUCCESS;
}

// the display keeps its own copy of the contour; its nodes come from QIL_DisplayInteractiveGraphicsContourSetNode
QIL_API int QIL_DisplayInteractiveGraphicsAddContour(QID id, QID contour, int clr, const char16_t* name, int attrib)
{
    DISPLAY(id);
    QilContour* c = qil_get<QilContour>(contour);
    if (!c) return Q_ERR_INVALIDPARAM;
    Shape s; s.type = GT_CONTOUR; s.contour = qil_add(std::make_shared<QilContour>(*c));
    s.clr = clr; s.name = qil_str(name); s.attrib = attrib;
    AddShape(*d, s);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsContourSetNode(QID id, const char16_t* name, int n, const QIL_POINTF* pts, const int* types)
{
    DISPLAY(id);
    int i = FindShape(*d, qil_str(name));
    if (i < 0 || d->shapes[i].type != GT_CONTOUR) return Q_ERR_NOFINDGRAPH;
    if (n < 0 || (n > 0 && (!pts || !types))) return Q_ERR_INVALIDPARAM;
    d->shapes[i].nodes.assign(pts, pts + n);
    d->shapes[i].nodeTypes.assign(types, types + n);
    return Q_ERR_SUCCESS;
}

// select the topmost shape under the point (a node, or its body); nothing else stays selected
QIL_API int QIL_DisplayInteractiveGraphicsSelectByPt(QID id, QIL_POINTF pt)
{
    DISPLAY(id);
    double tol = HIT_TOL_WND * d->scale;
    int hit = -1;
    for (size_t i = d->shapes.size(); i-- > 0 && hit < 0;)
        if (HitNode(d->shapes[i], pt, tol) >= 0 || OnBody(d->shapes[i], pt, tol)) hit = (int)i;
    for (size_t i = 0; i < d->shapes.size(); ++i) d->shapes[i].selected = (int)i == hit;
    return hit >= 0 ? Q_ERR_SUCCESS : Q_ERR_NOFINDGRAPH;
}

QIL_API int QIL_DisplayInteractiveGraphicsGetSelectNum(QID id, int* n)
{
    DISPLAY(id);
    *n = (int)std::count_if(d->shapes.begin(), d->shapes.end(), [](const Shape& s) { return s.selected; });
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsIsCanStartDragSelects(QID id, QIL_POINTF pt, BOOL* bCan, int* cursor)
{
    DISPLAY(id);
    size_t shape; int node, type;
    bool can = FindDrag(*d, pt, shape, node, type);
    *bCan = can;
    *cursor = can ? Cursor(type) : CUR_ARROW;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsStartDragSelects(QID id, QIL_POINTF pt, BOOL* bStart, int* cursor)
{
    DISPLAY(id);
    size_t shape; int node, type;
    d->drag = Drag();
    bool can = FindDrag(*d, pt, shape, node, type);
    *bStart = can;
    *cursor = can ? Cursor(type) : CUR_ARROW;
    if (!can) return Q_ERR_SUCCESS;
    Drag& g = d->drag;
    g.on = true; g.shape = shape; g.node = node; g.nodeType = type;
    g.start = g.to = pt;
    g.orig = d->shapes[shape];
    g.nodeStart = pt;
    if (node >= 0)
    {
        Poly pts; std::vector<int> types;
        Nodes(d->shapes[shape], pts, types);
        g.nodeStart = pts[node];
    }
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_DisplayInteractiveGraphicsDragSelectsTo(QID id, QIL_POINTF pt)
{
    DISPLAY(id);
    if (!d->drag.on) return Q_ERR_FAIL;
    d->drag.to = pt;
    ApplyDrag(*d, pt);
    return Q_ERR_SUCCESS;
}

// the drag ends: a contour takes the copy its owner handed back while it was dragged
QIL_API int QIL_DisplayInteractiveGraphicsEndDragSelects(QID id)
{
    DISPLAY(id);
    Drag& g = d->drag;
    if (!g.on) return Q_ERR_FAIL;
    Shape& s = d->shapes[g.shape];
    if (s.type == GT_CONTOUR && g.hasCopy)
    {
        *qil_get<QilContour>(s.contour) = g.copy;
        s.nodes = g.copyNodes;
        s.nodeTypes = g.copyTypes;
    }
    d->drag = Drag();
    return Q_ERR_SUCCESS;
}

// the dragged shape's name, node index (-1 = the body) and the node's position when the drag began
QIL_API int QIL_DisplayInteractiveGraphicsGetDragNode(QID id, char16_t* name, int* node, QIL_POINTF* ptNode)
{
    DISPLAY(id);
    if (!d->drag.on) { if (name) name[0] = 0; *node = -1; return Q_ERR_NOFINDGRAPH; }
    if (name)
    {
        // back to UTF-16, at most 255 units (QilDisplay hands a 256-character buffer)
        const std::string& s = d->shapes[d->drag.shape].name;
        size_t k = 0;
        for (size_t i = 0; i < s.size() && k < 255;)
        {
            uint32_t c = (uint8_t)s[i];
            int n = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
            c = n == 1 ? c : n == 2 ? c & 0x1F : n == 3 ? c & 0x0F : c & 0x07;
            for (int j = 1; j < n && i + j < s.size(); ++j) c = (c << 6) | (s[i + j] & 0x3F);
            i += n;
            if (c >= 0x10000) { if (k + 2 > 255) break; c -= 0x10000; name[k++] = (char16_t)(0xD800 + (c >> 10)); name[k++] = (char16_t)(0xDC00 + (c & 0x3FF)); }
            else name[k++] = (char16_t)c;
        }
        name[k] = 0;
    }
    *node = d->drag.node;
    *ptNode = d->drag.nodeStart;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetDisplayInteractiveGraphicsByName(QID id, const char16_t* name, int* type, QIL_POINTF* base, double* f1, double* f2, double* f3)
{
    DISPLAY(id);
    int i = FindShape(*d, qil_str(name));
    if (i < 0) return Q_ERR_NOFINDGRAPH;
    const Shape& s = d->shapes[i];
    *type = s.type;
    *base = P(0, 0); *f1 = *f2 = *f3 = 0;
    switch (s.type)
    {
    case GT_RECT: *base = P(s.rect.x, s.rect.y); *f1 = s.rect.w; *f2 = s.rect.h; break;
    case GT_AFFINERECT: *base = P(s.rect.x, s.rect.y); *f1 = s.rect.w; *f2 = s.rect.h; *f3 = s.ang; break;
    case GT_CIRCLE: *base = s.pt; *f1 = s.r; break;
    case GT_AXISXY: *base = s.pt; *f1 = s.xLen; *f2 = s.yLen; *f3 = s.ang; break;
    case GT_CURVE: *base = s.curve[0]; *f1 = (double)s.curve.size(); break;
    default: if (!s.nodes.empty()) *base = s.nodes[0]; *f1 = (double)s.nodes.size(); break;
    }
    return Q_ERR_SUCCESS;
}

// a contour shape by name: the display's own contour (not a copy) and its nodes, as they were when a
// drag began; nNodeCount gets the shape's node count, at most nMax of them are copied
QIL_API int QIL_GetDisplayInteractiveContourByName(QID id, const char16_t* name, QID* contour, int nMax, QIL_POINTF* pts, int* types, int* nNodeCount)
{
    DISPLAY(id);
    *contour = 0;
    *nNodeCount = 0;
    int i = FindShape(*d, qil_str(name));
    if (i < 0 || d->shapes[i].type != GT_CONTOUR) return Q_ERR_NOFINDGRAPH;
    const Shape& s = d->shapes[i];
    *contour = s.contour;
    *nNodeCount = (int)s.nodes.size();
    for (int k = 0; k < nMax && k < (int)s.nodes.size(); ++k)
    {
        if (pts) pts[k] = s.nodes[k];
        if (types) types[k] = s.nodeTypes[k];
    }
    return Q_ERR_SUCCESS;
}

// the owner of a dragged contour hands back its reshaped copy and nodes: kept until the drag ends
// (the shape itself stays as the drag began); a contour not being dragged takes them at once
QIL_API int QIL_DisplayInteractiveGraphicsSetDragContourCopy(QID id, const char16_t* name, QID copy, int n, const QIL_POINTF* pts, const int* types)
{
    DISPLAY(id);
    int i = FindShape(*d, qil_str(name));
    if (i < 0 || d->shapes[i].type != GT_CONTOUR) return Q_ERR_NOFINDGRAPH;
    QilContour* c = qil_get<QilContour>(copy);
    if (!c || n < 0 || (n > 0 && (!pts || !types))) return Q_ERR_INVALIDPARAM;
    Drag& g = d->drag;
    if (g.on && (int)g.shape == i)
    {
        g.hasCopy = true;
        g.copy = *c;
        g.copyNodes.assign(pts, pts + n);
        g.copyTypes.assign(types, types + n);
    }
    else
    {
        Shape& s = d->shapes[i];
        *qil_get<QilContour>(s.contour) = *c;
        s.nodes.assign(pts, pts + n);
        s.nodeTypes.assign(types, types + n);
    }
    return Q_ERR_SUCCESS;
}
