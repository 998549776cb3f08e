#!/usr/bin/env python3
"""Stand-in for tiffpilot.exe, the separate CGI program that tssppdf.aspx asks for a document's
PDF (FN=<path>&PD=1, with PN and other values): it is not that program. It turns the image at FN
into a PDF with Debian's tools: a TIFF, or a folder of TIFFs, with tiffcp and tiff2pdf (all its
pages, or page PN when given); a JPEG or PNG with img2pdf. The start serves it at /tiffpilot.exe
through fcgiwrap."""
import os
import subprocess
import sys
import tempfile
import urllib.parse

query = urllib.parse.parse_qs(os.environ.get("QUERY_STRING", ""))
document = query.get("FN", [""])[0]
page = query.get("PN", [""])[0]
try:
    files = sorted(os.path.join(document, f) for f in os.listdir(document)) if os.path.isdir(document) else [document]
    with open(files[0], "rb") as first:
        is_tiff = first.read(4) in (b"II*\0", b"MM\0*")
    with tempfile.TemporaryDirectory() as work:
        pdf = os.path.join(work, "out.pdf")
        if is_tiff:
            pages = os.path.join(work, "pages.tif")
            if page:
                # page PN of a TIFF; in a folder, its PN-th file
                files = [files[int(page) - 1]] if len(files) > 1 else [files[0] + "," + str(int(page) - 1)]
            subprocess.run(["tiffcp"] + files + [pages], check=True, capture_output=True)
            subprocess.run(["tiff2pdf", "-o", pdf, pages], check=True, capture_output=True)
        else:
            subprocess.run(["img2pdf", "-o", pdf] + files, check=True, capture_output=True)
        with open(pdf, "rb") as out:
            data = out.read()
    sys.stdout.buffer.write(b"Content-Type: application/pdf\r\n\r\n" + data)
except (OSError, ValueError, subprocess.CalledProcessError) as e:
    detail = getattr(e, "stderr", b"") or str(e).encode()
    sys.stdout.buffer.write(b"Status: 500\r\nContent-Type: text/plain\r\n\r\n" + detail)
