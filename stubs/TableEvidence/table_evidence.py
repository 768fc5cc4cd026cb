#!/usr/bin/env python3
# Stands in for table_evidence.py, the engine's supplemental table worker (TableFormer and the fast TATR pass) that
# SupplementalEvidenceClient starts as <python> table_evidence.py from supplemental-worker/ beside the engine.
# It answers each request line with one "@@ZALDAREN@@" line {id, ok, outcome, result, error}:
#   prepare-table       nothing to load; answers ok
#   propose-fast-table  the tables as TATR ("crop") would give them, or null when the pages hold none
#   propose-full-table  the tables as TableFormer ("accurate") would give them, none when the pages hold none
#   analyze-table       the line-item rows whose description, quantity, unit price and amount are all read
# A table is read from the OCR words it is sent, with their boxes: a header line whose words are column headings
# (Description, Qty, Unit Price, Amount, ...), then each line below it that ends in numbers is a row, until a line
# without numbers, a total line or another header. A row's numbers fill the header's columns from the right, its
# leading words the description. Every cell cites the indexes of the page's words it holds; no model is loaded.
import json
import re
import sys

PREFIX = "@@ZALDAREN@@"
ROLES = {
    "description": {"description", "item", "items", "product", "service", "services", "details", "particulars",
                    "article", "name", "sku", "code", "part"},
    "quantity": {"qty", "quantity", "quant", "units", "hours", "hrs", "count"},
    "unitPrice": {"price", "rate", "each", "cost"},
    "amount": {"amount", "total", "extended", "ext", "value", "sum"},
}
HEADING_WORDS = set().union(*ROLES.values()) | {"unit", "line", "per", "no", "net", "of", "number"}
COMPOUNDS = {("unit", "price"), ("unit", "cost"), ("line", "total"), ("per", "unit"), ("no", "of"),
             ("item", "description"), ("item", "no"), ("item", "code"), ("part", "no"), ("part", "number"),
             ("net", "amount"), ("total", "price"), ("line", "amount")}
NUMBER = re.compile(r"^\(?[-+]?[$€£]?\d{1,3}(?:,\d{3})*(?:\.\d+)?\)?$|^\(?[-+]?[$€£]?\d+(?:\.\d+)?\)?$")
TOTAL_LINE = re.compile(r"^\s*(sub\s*-?\s*total|total|tax|vat|gst|balance|amount due|shipping)\b", re.IGNORECASE)


def key(text):
    return re.sub(r"[^a-z0-9]", "", text.lower())


def role(heading):
    words = [key(word) for word in heading.split()]
    joined = " ".join(words)
    if any(word in ROLES["quantity"] for word in words):
        return "quantity"
    if "unit price" in joined or "unit cost" in joined or any(word in ("price", "rate", "each") for word in words):
        return "unitPrice"
    if any(word in ROLES["amount"] | {"cost"} for word in words):
        return "amount"
    if any(word in ROLES["description"] for word in words):
        return "description"
    return None


def lines_of(words):
    """The page's words as printed lines: words whose boxes share most of their height, left to right."""
    order = sorted(range(len(words)), key=lambda i: words[i]["box"]["y"] + words[i]["box"]["height"] / 2)
    lines = []
    for index in order:
        box = words[index]["box"]
        middle = box["y"] + box["height"] / 2
        if lines and lines[-1]["top"] <= middle <= lines[-1]["bottom"]:
            lines[-1]["words"].append(index)
            lines[-1]["top"] = min(lines[-1]["top"], box["y"])
            lines[-1]["bottom"] = max(lines[-1]["bottom"], box["y"] + box["height"])
        else:
            lines.append({"words": [index], "top": box["y"], "bottom": box["y"] + box["height"]})
    for line in lines:
        line["words"].sort(key=lambda i: words[i]["box"]["x"])
    return [line["words"] for line in lines]


def headings(words, line):
    """The line's column headings (lists of word indexes) when it reads as a table header, else None."""
    keys = [key(words[i]["text"]) for i in line]
    known = sum(1 for word in keys if word in HEADING_WORDS)
    if len(line) < 2 or known < 2 or known < 0.6 * len(line) or any(NUMBER.match(words[i]["text"]) for i in line):
        return None
    groups = []
    for position, index in enumerate(line):
        joins = groups and ((keys[position - 1], keys[position]) in COMPOUNDS or keys[position] not in HEADING_WORDS)
        if joins:
            groups[-1].append(index)
        else:
            groups.append([index])
    roles = [role(" ".join(words[i]["text"] for i in group)) for group in groups]
    if len(groups) < 2 or not any(found in ("unitPrice", "amount") for found in roles) \
            or not any(found in (None, "description") for found in roles):
        return None
    return groups


def row_cells(words, line, columns):
    """A body line's words laid into the header's columns, or None when it is no row."""
    texts = [words[i]["text"] for i in line]
    if TOTAL_LINE.match(" ".join(texts)):
        return None
    numeric = [role(" ".join(words[i]["text"] for i in column)) in ("quantity", "unitPrice", "amount")
               for column in columns]
    text_column = next((c for c, is_number in enumerate(numeric) if not is_number), 0)
    cells = [[] for _ in columns]
    rest = list(line)
    for column in range(text_column):
        if len(rest) > 1 and bool(NUMBER.match(words[rest[0]]["text"])) == numeric[column]:
            cells[column].append(rest.pop(0))
    for column in range(len(columns) - 1, text_column, -1):
        if len(rest) > 1 and bool(NUMBER.match(words[rest[-1]]["text"])) == numeric[column]:
            cells[column].append(rest.pop())
    cells[text_column] = rest
    if not any(cells[c] for c in range(len(columns)) if numeric[c]):
        return None
    return cells


def box_of(words, indexes, page):
    left = min(words[i]["box"]["x"] for i in indexes)
    top = min(words[i]["box"]["y"] for i in indexes)
    right = max(words[i]["box"]["x"] + words[i]["box"]["width"] for i in indexes)
    bottom = max(words[i]["box"]["y"] + words[i]["box"]["height"] for i in indexes)
    left, top = max(0, left), max(0, top)
    right, bottom = min(page["pixelWidth"], right), min(page["pixelHeight"], bottom)
    return {"x": left, "y": top, "width": max(1, right - left), "height": max(1, bottom - top)}


def tables_of(page):
    """Each table on the page: its header's column headings and its rows, as lists of word indexes per column."""
    words = page.get("words") or []
    found, lines, position = [], lines_of(words), 0
    while position < len(lines):
        columns = headings(words, lines[position])
        position += 1
        if columns is None:
            continue
        rows = []
        while position < len(lines) and headings(words, lines[position]) is None:
            cells = row_cells(words, lines[position], columns)
            if cells is None:
                break
            rows.append(cells)
            position += 1
        if rows:
            found.append((columns, rows))
    return found


def cell(words, indexes, page):
    return {"text": " ".join(words[i]["text"] for i in indexes), "pageNumber": page["number"],
            "box": box_of(words, indexes, page), "retainedWordIndexes": indexes}


def proposal(pages, model, mode):
    grids = []
    for page in pages:
        words = page.get("words") or []
        for number, (columns, rows) in enumerate(tables_of(page), 1):
            cells = []
            for row, line in enumerate([columns] + rows):
                for column, indexes in enumerate(line):
                    if indexes:
                        cells.append(dict(cell(words, indexes, page), rowStart=row, rowEnd=row + 1,
                                          columnStart=column, columnEnd=column + 1,
                                          columnHeader=row == 0, rowHeader=False))
            grids.append({"pageNumber": page["number"], "tableNumber": number, "cells": cells})
    return {"model": model, "mode": mode, "sourcePageNumbers": [page["number"] for page in pages], "tables": grids}


def analysis(pages):
    rows = []
    for page in pages:
        words = page.get("words") or []
        for columns, body in tables_of(page):
            roles = [role(" ".join(words[i]["text"] for i in column)) for column in columns]
            if roles.count("description") == 0 and None in roles:
                roles[roles.index(None)] = "description"
            wanted = ("description", "quantity", "unitPrice", "amount")
            if not all(name in roles for name in wanted):
                continue
            for line in body:
                picked = {name: line[roles.index(name)] for name in wanted}
                if all(picked.values()):
                    rows.append({name: cell(words, picked[name], page) for name in wanted})
    return {"sourcePageNumbers": [page["number"] for page in pages], "rows": rows}


def answer(request):
    command, pages = request.get("command"), request.get("pages") or []
    if command == "prepare-table":
        return {"ok": True, "result": None}
    if command == "propose-fast-table":
        read = proposal(pages, "TATR", "crop")
        return {"ok": True, "outcome": "proposal-returned" if read["tables"] else "no-proposal",
                "result": read if read["tables"] else None}
    if command == "propose-full-table":
        read = proposal(pages, "TableFormer", "accurate")
        return {"ok": True, "outcome": "proposal-returned" if read["tables"] else "no-proposal", "result": read}
    if command == "analyze-table":
        read = analysis(pages)
        return {"ok": True, "outcome": "proposal-returned" if read["rows"] else "no-proposal", "result": read}
    return {"ok": False, "outcome": "request-refused", "error": "unknown command", "errorType": "request"}


def main():
    for line in sys.stdin:
        if not line.strip():
            continue
        request = json.loads(line)
        try:
            reply = answer(request)
        except (KeyError, TypeError, ValueError) as error:
            reply = {"ok": False, "outcome": "request-refused", "error": str(error), "errorType": "request"}
        reply["id"] = request.get("id")
        sys.stdout.write(PREFIX + json.dumps(reply) + "\n")
        sys.stdout.flush()
    return 0


if __name__ == "__main__":
    sys.exit(main())
