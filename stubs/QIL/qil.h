// Stand-in for the native imaging library "QIL" (QIL.dll), which PelviLio's QilDll.cs calls and which
// can't be had here. Shared declarations of the stand-in: handles, images, contours, cameras, the
// structs of QilDll.cs, and the export macro. The image work is handed to OpenCV (core + imgproc).
#pragma once
#include <cstdint>
#include <cstring>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <vector>
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>

#define QIL_API extern "C" __attribute__((visibility("default")))

typedef int BOOL;        // C# bool is marshalled as a 4-byte Win32 BOOL
typedef int64_t QID;     // every QIL handle is an int64 id, 0 = none

enum QIL_ERR
{
    Q_ERR_SUCCESS = 0,
    Q_ERR_FAIL = 1,
    Q_ERR_INVALIDPARAM = 2,
    Q_ERR_RWFILE = 3,
    Q_ERR_INVALIDKEY = 4,
    Q_ERR_INVALIDFUN = 5,
    Q_ERR_NOFINDGRAPH = 10,
};

struct QIL_RECT { int x, y, w, h; };
struct QIL_RECTF { double x, y, w, h; };
struct QIL_POINT { int x, y; };
struct QIL_POINTF { double x, y; };
struct CQilSearchResult { double fScore, fAngle, fScale, fOriginX, fOriginY; };
struct CQilBlobResult { double dArea; int nHole; double dAveGray, dCogX, dCogY, dMinX, dMinY, dMaxX, dMaxY; };
struct CQilEdgeResult
{
    double dElongation, dMeanDiameter, dConvexPerimeter;
    double dCogX, dCogY;
    double dFitCircleCenX, dFitCircleCenY, dFitCircleRadius;
    double dMinX, dMinY, dMaxX, dMaxY;
};

// UTF-16 string from C# (CharSet.Unicode) to UTF-8
std::string qil_str(const char16_t* s);

// An image: 8, 24 (BGR) or 32 bits, rows top-down, each row padded to a 4-byte scan width.
struct QilImage
{
    int w = 0, h = 0, bits = 8, scan = 0;
    std::vector<uint8_t> data;
    QilImage() {}
    QilImage(int width, int height, int bitcount) { Reset(width, height, bitcount); }
    void Reset(int width, int height, int bitcount)
    {
        w = width; h = height; bits = bitcount;
        scan = ((w * bits / 8) + 3) & ~3;
        data.assign((size_t)scan * h, 0);
    }
    int Channels() const { return bits / 8; }
    // a cv::Mat header over the pixels (no copy)
    cv::Mat Mat() { return cv::Mat(h, w, CV_8UC(Channels()), data.data(), scan); }
    // an 8-bit grey copy as a cv::Mat
    cv::Mat Grey();
    // replace the pixels with a (continuous or not) cv::Mat of 1, 3 or 4 channels
    void FromMat(const cv::Mat& m);
};

struct QilCurve { std::vector<QIL_POINTF> pts; int clr = 0; bool picked = false; };
struct QilContour { int clr = 0; std::vector<QilCurve> curves; };

// Handle table shared by every kind of QIL object: ids are unique across kinds.
template <class T> struct QilTable
{
    static std::map<QID, std::shared_ptr<T>>& Map() { static std::map<QID, std::shared_ptr<T>> m; return m; }
};
std::recursive_mutex& qil_mutex();
QID qil_next_id();
template <class T> QID qil_add(std::shared_ptr<T> p)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    QID id = qil_next_id();
    QilTable<T>::Map()[id] = p;
    return id;
}
template <class T> T* qil_get(QID id)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto& m = QilTable<T>::Map();
    auto it = m.find(id);
    return it == m.end() ? nullptr : it->second.get();
}
template <class T> bool qil_free(QID id)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    return QilTable<T>::Map().erase(id) > 0;
}

// Convenience: a new image handle holding a copy of img
QID qil_new_image(const QilImage& img);

// ---- links between the parts of the stand-in (each part in its own .cpp; weak where a part may be absent)
// camera.cpp: mount a calibrate tool (0 = unmount) or a display (0 = unmount) on a camera
bool qil_camera_set_cali(QID camera, QID tool) __attribute__((weak));
bool qil_camera_set_display(QID camera, QID display) __attribute__((weak));
// calibrate.cpp: correct an image in place with a calibrate tool (false when the tool is not calibrated)
bool qil_cali_correct(QID tool, QilImage& img) __attribute__((weak));
// display.cpp: hand the latest frame of a camera to a display mounted on it
void qil_display_frame(QID display, const QilImage& img) __attribute__((weak));
// search.cpp: every match of a synthetic model (QilPatternType Circle 0, Cross 1, Rectangle 2, with
// p1..p4 as QilSearchPatternTool documents them) in roi of a grey image, best first, score 0-100
int qil_find_geometric(const cv::Mat& grey, cv::Rect roi, int type, double p1, double p2, double p3, double p4,
                       double minScore, int maxCount, std::vector<CQilSearchResult>& out) __attribute__((weak));
