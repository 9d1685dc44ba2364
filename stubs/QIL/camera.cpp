// Stand-in for the native imaging library "QIL": cameras. A camera is a device, so the only camera here is
// the user-defined frame buffer ("USERDEF") that PelviLio's camera classes feed with their SDK's frames:
// QIL_OpenCamera2 gives it its frame size, QIL_SetCameraImageBits copies one frame in (rows packed,
// width*bits/8 bytes each), mirrors it and applies invert/offset/stretch, counts the frame ids, and hands the
// frame to a display mounted on the camera. A calibrate tool mounted on it corrects the images handed out.
// Any other camera name opens no device (Q_ERR_FAIL); autofocus and auto exposure, being the lens's and the
// sensor's, answer that they can't. See qil.h.
#include "qil.h"
#include <chrono>
#include <condition_variable>

void qil_apply_lut(QilImage& img, const uint8_t* lut);
void qil_convert_lut(uint8_t* lut, bool bInvert, bool bOffset, int nOffsetValue, bool bStrech, int nMinValue, int nMaxValue);
void qil_mirror(QilImage& img, bool bMirrorX, bool bMirrorY);

struct QilCameraObj
{
    std::mutex m;
    std::condition_variable newFrame;
    std::string name;
    bool opened = false, freed = false;
    QilImage frame;
    int frameId = 0;
    BOOL mirrorX = 0, mirrorY = 0;
    int light = 0, contrast = 0, exposure = 0;
    BOOL invert = 0, offset = 0, stretch = 0;
    int offsetValue = 0, minValue = 0, maxValue = 255;
    QID cali = 0, display = 0;
};

static const int FRAME_WAIT_MS = 5000;  // how long QIL_GetCameraImage waits for the next frame

// the camera, kept alive by the caller while a frame is awaited even if it is freed meanwhile
static std::shared_ptr<QilCameraObj> Cam(QID id)
{
    std::lock_guard<std::recursive_mutex> lk(qil_mutex());
    auto& m = QilTable<QilCameraObj>::Map();
    auto it = m.find(id);
    return it == m.end() ? nullptr : it->second;
}

bool qil_camera_set_cali(QID camera, QID tool)
{
    auto c = Cam(camera);
    if (!c) return false;
    std::lock_guard<std::mutex> lk(c->m);
    c->cali = tool;
    return true;
}

bool qil_camera_set_display(QID camera, QID display)
{
    auto c = Cam(camera);
    if (!c) return false;
    std::lock_guard<std::mutex> lk(c->m);
    c->display = display;
    return true;
}

QIL_API int QIL_CreateCamera(const char16_t* cameraName, int nParam, QID* cameraid)
{
    *cameraid = 0;
    if (qil_str(cameraName) != "USERDEF") return Q_ERR_FAIL;
    *cameraid = qil_add(std::make_shared<QilCameraObj>());
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_FreeCamera(QID cameraid)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    {
        std::lock_guard<std::mutex> lk(c->m);
        c->freed = true;
    }
    c->newFrame.notify_all();
    qil_free<QilCameraObj>(cameraid);
    return Q_ERR_SUCCESS;
}

// a user-defined camera has no device to open: it needs its frame size (QIL_OpenCamera2)
QIL_API int QIL_OpenCamera(QID cameraid)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    return c->opened ? Q_ERR_SUCCESS : Q_ERR_INVALIDPARAM;
}

QIL_API int QIL_OpenCamera2(QID cameraid, const char* name, int width, int height, int bitcount)
{
    auto c = Cam(cameraid);
    if (!c || width <= 0 || height <= 0 || (bitcount != 8 && bitcount != 24 && bitcount != 32)) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    c->name = name ? name : "";
    c->frame.Reset(width, height, bitcount);
    c->frameId = 0;
    c->opened = true;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetCameraFrameParam(QID cameraid, int* width, int* height, int* bitcount)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    if (!c->opened) return Q_ERR_FAIL;
    *width = c->frame.w;
    *height = c->frame.h;
    *bitcount = c->frame.bits;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetCameraFrameID(QID cameraid, int* frameid)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    *frameid = c->frameId;
    return Q_ERR_SUCCESS;
}

// 1: frames come in by themselves (the owner pushes every frame its SDK grabs), 0: only when asked
QIL_API int QIL_GetCamerCaptureMode(QID cameraid, int* mode)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    *mode = 1;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SetCameraParam(QID cameraid, BOOL bMirrorX, BOOL bMirrorY, int light, int contrast, int exposure)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    c->mirrorX = bMirrorX; c->mirrorY = bMirrorY;
    c->light = light; c->contrast = contrast; c->exposure = exposure;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetCameraParam(QID cameraid, BOOL* bMirrorX, BOOL* bMirrorY, int* light, int* contrast, int* exposure)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    *bMirrorX = c->mirrorX; *bMirrorY = c->mirrorY;
    *light = c->light; *contrast = c->contrast; *exposure = c->exposure;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_SetCameraParam2(QID cameraid, BOOL bInvert, BOOL bOffset, int nOffsetValue, BOOL bStrech, int nMinValue, int nMaxValue)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    c->invert = bInvert; c->offset = bOffset; c->offsetValue = nOffsetValue;
    c->stretch = bStrech; c->minValue = nMinValue; c->maxValue = nMaxValue;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetCameraParam2(QID cameraid, BOOL* bInvert, BOOL* bOffset, int* nOffsetValue, BOOL* bStrech, int* nMinValue, int* nMaxValue)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::lock_guard<std::mutex> lk(c->m);
    *bInvert = c->invert; *bOffset = c->offset; *nOffsetValue = c->offsetValue;
    *bStrech = c->stretch; *nMinValue = c->minValue; *nMaxValue = c->maxValue;
    return Q_ERR_SUCCESS;
}

// the image handed out: the latest frame, corrected by the mounted calibrate tool when asked to; the
// correction runs with the camera unlocked (the tool takes the handle table's lock)
static QilImage Output(QilCameraObj& c, std::unique_lock<std::mutex>& lk, bool bCali)
{
    QilImage img = c.frame;
    QID cali = c.cali;
    lk.unlock();
    if (bCali && cali && qil_cali_correct) qil_cali_correct(cali, img);
    return img;
}

// one frame from the camera's owner: width*bits/8 bytes a row, rows packed, top-down
QIL_API int QIL_SetCameraImageBits(QID cameraid, const uint8_t* pBits)
{
    auto c = Cam(cameraid);
    if (!c || !pBits) return Q_ERR_INVALIDPARAM;
    QilImage shown;
    QID display;
    {
        std::unique_lock<std::mutex> lk(c->m);
        if (!c->opened) return Q_ERR_FAIL;
        QilImage& f = c->frame;
        size_t line = (size_t)f.w * f.Channels();
        for (int y = 0; y < f.h; ++y) memcpy(&f.data[(size_t)f.scan * y], pBits + line * y, line);
        qil_mirror(f, c->mirrorX, c->mirrorY);
        if (c->invert || c->offset || c->stretch)
        {
            uint8_t lut[256];
            qil_convert_lut(lut, c->invert, c->offset, c->offsetValue, c->stretch, c->minValue, c->maxValue);
            qil_apply_lut(f, lut);
        }
        ++c->frameId;
        display = c->display;
        if (display && qil_display_frame) shown = Output(*c, lk, true);
    }
    c->newFrame.notify_all();
    if (display && qil_display_frame) qil_display_frame(display, shown);
    return Q_ERR_SUCCESS;
}

// a new image of the latest frame (calibrated when a calibrate tool is mounted); with bGeiNextFrame, of the
// next frame to come in, waiting for it up to FRAME_WAIT_MS
QIL_API int QIL_GetCameraImage(QID cameraid, QID* imageid, BOOL bGeiNextFrame)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::unique_lock<std::mutex> lk(c->m);
    if (!c->opened) return Q_ERR_FAIL;
    if (bGeiNextFrame)
    {
        int last = c->frameId;
        if (!c->newFrame.wait_for(lk, std::chrono::milliseconds(FRAME_WAIT_MS), [&] { return c->frameId != last || c->freed; }) || c->freed)
            return Q_ERR_FAIL;
    }
    QilImage img = Output(*c, lk, true);
    *imageid = qil_new_image(img);
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_GetCameraCurImage(QID cameraid, BOOL bCali, QID* imageid)
{
    auto c = Cam(cameraid);
    if (!c) return Q_ERR_INVALIDPARAM;
    std::unique_lock<std::mutex> lk(c->m);
    if (!c->opened) return Q_ERR_FAIL;
    QilImage img = Output(*c, lk, bCali);
    *imageid = qil_new_image(img);
    return Q_ERR_SUCCESS;
}

// ---- focus and exposure belong to the lens and the sensor: a frame buffer can't
QIL_API int QIL_SetCameraAutoFocus(QID cameraid, BOOL) { return Cam(cameraid) ? Q_ERR_FAIL : Q_ERR_INVALIDPARAM; }

QIL_API int QIL_CameraIsAutoFocus(QID cameraid, BOOL* b)
{
    if (!Cam(cameraid)) return Q_ERR_INVALIDPARAM;
    *b = 0;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CameraIsCanAutoFocus(QID cameraid, BOOL* b)
{
    if (!Cam(cameraid)) return Q_ERR_INVALIDPARAM;
    *b = 0;
    return Q_ERR_SUCCESS;
}

QIL_API int QIL_CameraGetAutoFocusPos(QID cameraid, int* pos)
{
    if (!Cam(cameraid)) return Q_ERR_INVALIDPARAM;
    *pos = 0;
    return Q_ERR_FAIL;
}

QIL_API int QIL_CameraSetAutoFocusPos(QID cameraid, int) { return Cam(cameraid) ? Q_ERR_FAIL : Q_ERR_INVALIDPARAM; }

QIL_API int QIL_CameraSetAutoExposure(QID cameraid, BOOL, int) { return Cam(cameraid) ? Q_ERR_FAIL : Q_ERR_INVALIDPARAM; }
