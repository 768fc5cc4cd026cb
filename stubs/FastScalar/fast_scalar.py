#!/usr/bin/env python3
# Stands in for fast_scalar.py, the engine's GLiNER field-reader worker (FastScalarClient), started as
#   <python> fast_scalar.py --model-directory <folder> --threads <n>
# It answers each "extract-scalars" request line with one "@@ZALDAREN@@" line: for every field it is sent, the
# spans of the OCR text that stand after a printed label like the field's name (on the label's line, or on the
# line below it), scored by how well the label matches; offsets are UTF-16 indexes into the text it was sent.
# The model folder's stand-in.json names the reader it stands in for; no model is loaded.
import hashlib
import json
import os
import re
import sys
import time

PREFIX = "@@ZALDAREN@@"
SYNONYMS = {"no": "number", "num": "number", "nr": "number", "#": "number", "ref": "reference", "amt": "amount",
            "dt": "date", "inv": "invoice", "qty": "quantity"}
SEPARATOR = re.compile(r"\s*(?::|#|\s{2,}|\t)\s*")


def words(text):
    return {SYNONYMS.get(word, word) for word in re.findall(r"[a-z0-9]+|#", text.lower())}


def utf16(text, index):
    return len(text[:index].encode("utf-16-le")) // 2


def candidates(text, field):
    wanted = words(field["name"]) | words(field.get("description") or "")
    lines, found, offset = [], [], 0
    for line in text.split("\n"):
        lines.append((offset, line))
        offset += len(line) + 1
    for index, (start, line) in enumerate(lines):
        split = SEPARATOR.search(line)
        label = line[:split.start()] if split and split.start() > 0 else ""
        label_words = words(label)
        shared = wanted & label_words
        if not shared or len(label_words) > 6:
            continue
        score = len(shared) / len(wanted | label_words)
        value_start = split.end()
        value_line_start, value = start, line[value_start:]
        if not value.strip() and index + 1 < len(lines):
            value_line_start, value, value_start = lines[index + 1][0], lines[index + 1][1], 0
        trimmed = value.strip()
        if not trimmed:
            continue
        begin = value_line_start + value_start + (len(value) - len(value.lstrip()))
        end = begin + len(trimmed)
        found.append({"text": trimmed, "start": utf16(text, begin), "end": utf16(text, end),
                      "confidence": round(score, 4)})
    return sorted(found, key=lambda candidate: -candidate["confidence"])


def main(argv):
    options = dict(zip(argv[1::2], argv[2::2]))
    folder, threads = options.get("--model-directory", ""), int(options.get("--threads", "1"))
    loading = time.perf_counter()
    with open(os.path.join(folder, "stand-in.json"), encoding="utf-8") as identity_file:
        identity = json.load(identity_file)
    loaded = (time.perf_counter() - loading) * 1000.0
    for line in sys.stdin:
        if not line.strip():
            continue
        request = json.loads(line)
        started = time.perf_counter()
        if request.get("command") != "extract-scalars":
            reply = {"id": request.get("id"), "ok": False, "error": "unknown command", "errorType": "request"}
        else:
            payload = request["payload"]
            text = payload["text"]
            reply = {"id": request["id"], "ok": True, "result": {
                "model": identity["model"], "revision": identity["revision"], "architecture": "boundary",
                "device": "cpu", "threads": threads, "offsetEncoding": "utf-16",
                "ocrSha256": hashlib.sha256(text.encode("utf-8")).hexdigest(),
                "loadMilliseconds": loaded, "extractionMilliseconds": (time.perf_counter() - started) * 1000.0,
                "candidates": {field["name"]: candidates(text, field) for field in payload["fields"]}}}
        sys.stdout.write(PREFIX + json.dumps(reply) + "\n")
        sys.stdout.flush()
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
