// Stand-in for pdf2image, the native PDF-to-image library that QualaRix.TIFFServerRender calls
// through DllImport: it is not that library. It offers the calls TIFFServerRender makes and hands
// the work to poppler (libpoppler-cpp): oakBegin opens a PDF, oakSetup keeps the output folder,
// prefix, image type (5, PNG) and DPI, oakGetPageTotal counts the pages, oakExport(n) writes page
// n (1-based) as OUTDIR/PREFIX + n in five digits + ".png", oakEnd closes. Each call answers
// RTN_OK (1) or one of TIFFServerRender's negative ERR_ codes.
#include <poppler-document.h>
#include <poppler-image.h>
#include <poppler-page.h>
#include <poppler-page-renderer.h>

#include <algorithm>
#include <cstdio>
#include <memory>
#include <mutex>
#include <string>
#include <sys/stat.h>

namespace {

const int RTN_OK = 1;
const int ERR_UNKNOWN = -99;
const int ERR_OVER_MAXTHREADS = -1;
const int ERR_FILE_UNEXIST = -2;
const int ERR_FILE_DAMAGED = -3;
const int ERR_FILE_RESTRICTED = -4;

const int PROP_OUTDIR = 1, PROP_PREFIX = 2, PROP_IMAGETYPE = 5, PROP_XDPI = 7, PROP_YDPI = 8;
const int IMAGE_PNG = 5;
const int MAX_DOCUMENTS = 5;

struct Export {
    std::unique_ptr<poppler::document> pdf;
    std::string outdir = ".", prefix = "";
    int xdpi = 150, ydpi = 150;
};

Export documents[MAX_DOCUMENTS];
std::mutex table;

Export *find(int handle) {
    std::lock_guard<std::mutex> lock(table);
    if (handle < 1 || handle > MAX_DOCUMENTS || !documents[handle - 1].pdf)
        return nullptr;
    return &documents[handle - 1];
}

}  // namespace

extern "C" {

int oakBegin(const char *file, const char *ownerPw, const char *userPw) {
    struct stat info;
    if (!file || stat(file, &info) != 0)
        return ERR_FILE_UNEXIST;
    std::unique_ptr<poppler::document> pdf(
        poppler::document::load_from_file(file, ownerPw ? ownerPw : "", userPw ? userPw : ""));
    if (!pdf)
        return ERR_FILE_DAMAGED;
    if (pdf->is_locked())
        return ERR_FILE_RESTRICTED;
    std::lock_guard<std::mutex> lock(table);
    for (int i = 0; i < MAX_DOCUMENTS; i++) {
        if (!documents[i].pdf) {
            documents[i] = Export();
            documents[i].pdf = std::move(pdf);
            return i + 1;
        }
    }
    return ERR_OVER_MAXTHREADS;
}

int oakSetup(int handle, int index, const char *value, int number, int) {
    Export *e = find(handle);
    if (!e)
        return ERR_UNKNOWN;
    if (index == PROP_OUTDIR) {
        // the folder arrives in Windows form: its backslashes are separators; it is made when missing
        e->outdir = value ? value : ".";
        std::replace(e->outdir.begin(), e->outdir.end(), '\\', '/');
        mkdir(e->outdir.c_str(), 0777);
    } else if (index == PROP_PREFIX) {
        e->prefix = value ? value : "";
    } else if (index == PROP_IMAGETYPE && number != IMAGE_PNG) {
        return ERR_UNKNOWN;
    } else if (index == PROP_XDPI) {
        e->xdpi = number;
    } else if (index == PROP_YDPI) {
        e->ydpi = number;
    }
    return RTN_OK;
}

int oakGetPageTotal(int handle, int *total) {
    Export *e = find(handle);
    if (!e)
        return ERR_UNKNOWN;
    *total = e->pdf->pages();
    return RTN_OK;
}

int oakExport(int handle, int pageNo) {
    Export *e = find(handle);
    if (!e || pageNo < 1 || pageNo > e->pdf->pages())
        return ERR_UNKNOWN;
    std::unique_ptr<poppler::page> page(e->pdf->create_page(pageNo - 1));
    poppler::page_renderer renderer;
    renderer.set_render_hint(poppler::page_renderer::antialiasing, true);
    renderer.set_render_hint(poppler::page_renderer::text_antialiasing, true);
    poppler::image image = renderer.render_page(page.get(), e->xdpi, e->ydpi);
    char name[16];
    std::snprintf(name, sizeof name, "%05d.png", pageNo);
    if (!image.is_valid() || !image.save(e->outdir + "/" + e->prefix + name, "png"))
        return ERR_UNKNOWN;
    return RTN_OK;
}

int oakEnd(int handle) {
    if (!find(handle))
        return ERR_UNKNOWN;
    std::lock_guard<std::mutex> lock(table);
    documents[handle - 1] = Export();
    return RTN_OK;
}

}  // extern "C"
