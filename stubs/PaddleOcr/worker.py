# Stands in for the PP-OCR worker (worker.py) that PaddleOcrClient starts through ZALDAREN_PADDLE_PYTHON and
# ZALDAREN_PADDLE_WORKER: the same line protocol, one JSON request a line on standard input, each answered on a line
# "@@ZALDAREN@@{id, ok, result, error}" on standard output. Pages are read by Debian's tesseract (`tesseract <image> -
# tsv`, orientation by `--psm 0`), regions cut, scaled and median-filtered by its leptonica (liblept.so.5), on the
# processor. Requests: warmup, ocr, ocr-focused, ocr-enhanced (answered as unavailable: no CUDA card), compact.
import ctypes
import json
import os
import re
import subprocess
import sys
import tempfile
import time

PREFIX = "@@ZALDAREN@@"
IFF_PNG = 3


class Refused(Exception):
    """A page this worker cannot read; answered with the client's input-refused code, the worker stays up."""


def leptonica():
    lept = ctypes.CDLL("liblept.so.5")
    pix, box = ctypes.c_void_p, ctypes.c_void_p
    for name, restype, argtypes in [
        ("pixRead", pix, [ctypes.c_char_p]), ("pixGetWidth", ctypes.c_int, [pix]),
        ("pixGetHeight", ctypes.c_int, [pix]), ("boxCreate", box, [ctypes.c_int] * 4),
        ("pixClipRectangle", pix, [pix, box, ctypes.c_void_p]), ("pixConvertTo8", pix, [pix, ctypes.c_int]),
        ("pixScale", pix, [pix, ctypes.c_float, ctypes.c_float]),
        ("pixMedianFilter", pix, [pix, ctypes.c_int, ctypes.c_int]),
        ("pixThresholdToBinary", pix, [pix, ctypes.c_int]),
        ("pixCountPixels", ctypes.c_int, [pix, ctypes.POINTER(ctypes.c_int), ctypes.c_void_p]),
        ("pixWrite", ctypes.c_int, [ctypes.c_char_p, pix, ctypes.c_int]),
        ("pixDestroy", None, [ctypes.POINTER(pix)]), ("boxDestroy", None, [ctypes.POINTER(box)]),
    ]:
        function = getattr(lept, name)
        function.restype, function.argtypes = restype, argtypes
    return lept


LEPT = leptonica()


def destroy(*pixes):
    for pix in pixes:
        if pix:
            LEPT.pixDestroy(ctypes.byref(ctypes.c_void_p(pix)))


def tesseract(arguments, threads):
    environment = dict(os.environ, OMP_THREAD_LIMIT=str(threads))
    return subprocess.run(["tesseract", *arguments], capture_output=True, text=True, env=environment)


def version():
    answer = tesseract(["--version"], 1)
    first = (answer.stdout or answer.stderr).splitlines()
    return first[0].split()[-1] if first else "unknown", " ".join(line.strip() for line in first[:2])


def threads():
    value = os.environ.get("ZALDAREN_CPU_THREADS") or os.environ.get("OMP_NUM_THREADS") or "1"
    return max(1, int(value)) if value.isdigit() else 1


def health():
    provider = (os.environ.get("ZALDAREN_OCR_PROVIDER") or "auto").strip().lower()
    if provider not in ("auto", "cpu", "cuda", "directml"):
        raise ValueError("ZALDAREN_OCR_PROVIDER must be auto, cpu, cuda or directml.")
    if provider in ("cuda", "directml"):
        raise ValueError(f"{provider.upper()} was requested but is unavailable: this reader runs on the processor only.")
    languages = tesseract(["--list-langs"], 1).stdout.split()
    if "eng" not in languages:
        raise RuntimeError("tesseract has no English language data (tesseract-ocr-eng).")
    ocr_version, runtime = version()
    return {"provider": "Tesseract", "detectionModel": "tesseract-layout", "recognitionModel": "tesseract-lstm-eng",
            "runtimeVersion": runtime, "ocrVersion": ocr_version, "device": "cpu", "initialized": True,
            "availableProviders": ["cpu"], "intraOpThreads": threads()}


def prepared(image_path, region, scale, median_kernel, folder):
    """The image tesseract reads: the page itself, or its region cut, scaled and filtered into a PNG."""
    if not image_path or not os.path.isfile(image_path):
        raise Refused(f"The page image {image_path!r} does not exist.")
    page = LEPT.pixRead(image_path.encode())
    if not page:
        raise Refused(f"The page image {os.path.basename(image_path)!r} could not be decoded.")
    pixes = [page]
    try:
        width, height = LEPT.pixGetWidth(page), LEPT.pixGetHeight(page)
        grey = LEPT.pixConvertTo8(page, 0)
        pixes.append(grey)
        origin = (0, 0)
        if region:
            x, y = max(0, region["x"]), max(0, region["y"])
            w, h = min(region["width"], width - x), min(region["height"], height - y)
            if w <= 0 or h <= 0:
                raise Refused(f"The region {region} lies outside the {width}x{height} page.")
            box = ctypes.c_void_p(LEPT.boxCreate(x, y, w, h))
            grey = LEPT.pixClipRectangle(grey, box, None)
            LEPT.boxDestroy(ctypes.byref(box))
            pixes.append(grey)
            origin = (x, y)
        if scale and scale != 1:
            grey = LEPT.pixScale(grey, float(scale), float(scale))
            pixes.append(grey)
        if median_kernel and median_kernel > 1:
            grey = LEPT.pixMedianFilter(grey, median_kernel, median_kernel)
            pixes.append(grey)
        ink = ctypes.c_int(0)
        binary = LEPT.pixThresholdToBinary(grey, 128)
        LEPT.pixCountPixels(binary, ctypes.byref(ink), None)
        area = LEPT.pixGetWidth(binary) * LEPT.pixGetHeight(binary)
        destroy(binary)
        path = image_path
        if region or scale or median_kernel:
            path = os.path.join(folder, "region.png")
            if LEPT.pixWrite(path.encode(), grey, IFF_PNG) != 0:
                raise RuntimeError("The region could not be written for reading.")
        return path, origin, (width, height), ink.value / max(1, area)
    finally:
        destroy(*reversed(pixes))


def orientation(path):
    """The clockwise turn that sets the page upright, as tesseract's script and orientation detection sees it."""
    answer = tesseract([path, "-", "--psm", "0"], threads())
    rotate = re.search(r"Rotate: (\d+)", answer.stdout)
    confidence = re.search(r"Orientation confidence: ([\d.]+)", answer.stdout)
    if answer.returncode != 0 or not rotate or not confidence:
        return 0, 0.0, "read-failed"
    value = float(confidence.group(1))
    # tesseract's confidence runs from 0 upwards; the client reads one from 0 to 1.
    return int(rotate.group(1)) % 360, value / (1.0 + value), None


def read(request, variant=None):
    started = time.perf_counter()
    region = request.get("region")
    scale = variant["scale"] if variant else request.get("scale")
    kernel = variant.get("medianKernel") if variant else request.get("medianKernel")
    with tempfile.TemporaryDirectory() as folder:
        path, (left, top), _, ink = prepared(request.get("imagePath"), region, scale, kernel, folder)
        decoded = time.perf_counter()
        degrees, orientation_confidence, unchecked = (0, 0.0, None) if region else orientation(path)
        classified = time.perf_counter()
        answer = tesseract([path, "-", "--psm", "6" if region else "3", "tsv"], threads())
        if answer.returncode != 0:
            raise Refused("tesseract could not read the page: " + answer.stderr.strip()[-300:])
    factor = float(scale) if scale else 1.0
    lines, words, keys = [], [], {}
    for row in answer.stdout.splitlines()[1:]:
        cells = row.split("\t")
        if len(cells) < 12 or cells[0] != "5" or not cells[11].strip():
            continue
        key = tuple(cells[1:5])
        x, y, w, h = (int(value) for value in cells[6:10])
        box = {"x": left + round(x / factor), "y": top + round(y / factor),
               "width": max(1, round(w / factor)), "height": max(1, round(h / factor))}
        if key not in keys:
            keys[key] = len(lines)
            lines.append({"words": [], "boxes": []})
        line = lines[keys[key]]
        confidence = max(0.0, min(1.0, float(cells[10]) / 100.0))
        line["words"].append((cells[11], confidence))
        line["boxes"].append(box)
        words.append({"text": cells[11], "confidence": confidence, "lineIndex": keys[key], "box": box})
    read_lines = []
    for line in lines:
        x0 = min(box["x"] for box in line["boxes"])
        y0 = min(box["y"] for box in line["boxes"])
        x1 = max(box["x"] + box["width"] for box in line["boxes"])
        y1 = max(box["y"] + box["height"] for box in line["boxes"])
        read_lines.append({
            "text": " ".join(text for text, _ in line["words"]),
            "confidence": sum(confidence for _, confidence in line["words"]) / len(line["words"]),
            "polygon": [{"x": x0, "y": y0}, {"x": x1, "y": y0}, {"x": x1, "y": y1}, {"x": x0, "y": y1}]})
    finished = time.perf_counter()
    return {
        "engine": ENGINE, "orientationDegrees": degrees, "orientationConfidence": orientation_confidence,
        "orientationUnchecked": unchecked, "text": "\n".join(line["text"] for line in read_lines),
        "confidence": sum(line["confidence"] for line in read_lines) / len(read_lines) if read_lines else 0.0,
        "lines": read_lines, "words": words, "blank": not words and ink < 0.001,
        "elapsedMilliseconds": (finished - started) * 1000.0,
        "timingMilliseconds": {"decode": (decoded - started) * 1000.0, "classification": (classified - decoded) * 1000.0,
                               "recognition": (finished - classified) * 1000.0}}


def focused(request):
    variants = request.get("variants") or []
    candidates = [{"identity": variant["identity"], "page": read(request, variant)} for variant in variants]
    return {"engine": ENGINE, "variants": variants, "focusedCandidates": candidates}


ENGINE = None


def answer(request):
    global ENGINE
    command = request.get("command")
    if command == "warmup" or ENGINE is None and command in ("ocr", "ocr-focused"):
        ENGINE = health()
        if command == "warmup":
            return ENGINE
    if command == "ocr":
        return read(request)
    if command == "ocr-focused":
        return focused(request)
    if command == "ocr-enhanced":
        raise ValueError("Enhanced OCR requires a supported NVIDIA graphics card with CUDA.")
    if command == "compact":
        return {"compacted": False}
    raise ValueError(f"Unknown command: {command}")


def main():
    for line in sys.stdin:
        if not line.strip():
            continue
        request = {}
        try:
            request = json.loads(line)
            reply = {"id": request.get("id"), "ok": True, "result": answer(request), "error": None}
        except Refused as refusal:
            reply = {"id": request.get("id"), "ok": False, "result": None,
                     "error": {"code": "input-refused", "message": str(refusal), "detail": None}}
        except Exception as failure:
            reply = {"id": request.get("id"), "ok": False, "result": None,
                     "error": {"code": type(failure).__name__, "message": str(failure), "detail": None}}
        sys.stdout.write(PREFIX + json.dumps(reply) + "\n")
        sys.stdout.flush()


if __name__ == "__main__":
    main()
