# Stands in for the document-understanding model behind the llama-server stand-in (llama-server.py). It reads
# what a prompt carries (the documents or pages between "--- DOCUMENT ---", "--- OCR ---" or "--- PAGE n ---"
# markers or under "Page n of m:" lines, the configured types and fields, numbered candidates, a job's filing
# profile) and fills the JSON schema the request asks for from it: a document's kind from its printed title, a
# field's value from the text printed after a label like the field's name (in the documents or pages when the
# prompt marks them, never in the question's examples), table rows from the lines under a column heading, a
# page's start from its title. Nothing is fixed: every value comes from the request.
import json
import re
import zlib

KIND_WORDS = {"invoice", "receipt", "statement", "order", "note", "quote", "quotation", "estimate", "bill", "slip",
              "contract", "agreement", "letter", "report", "form", "certificate", "memo", "notice", "application",
              "policy", "claim", "voucher", "manifest", "waybill", "payslip", "remittance", "ticket", "schedule",
              "bank", "credit", "debit", "purchase", "delivery", "packing", "tax"}
SYNONYMS = {"no": "number", "num": "number", "nr": "number", "#": "number", "ref": "reference", "amt": "amount",
            "dt": "date", "inv": "invoice", "qty": "quantity"}
NOT_ROWS = {"total", "subtotal", "tax", "vat", "gst", "paid", "change", "balance", "due", "tender", "discount", "cash",
            "card"}
MARKER = re.compile(r"^--- (.+?) ---$|^Page (\d+) of \d+:$")
LABEL = re.compile(r"^\s*([^:\n]{1,60}?)\s*(?::|\s#\s*|\t|\s{2,})\s*(.*)$")
AMOUNT = re.compile(r"[-(]?[$€£¥]?\s?\d{1,3}(?:[,\s]\d{3})*(?:\.\d+)?\)?|[-(]?[$€£¥]?\s?\d+(?:\.\d+)?\)?")
DATE = re.compile(r"\b(?:\d{1,4}[/.-]\d{1,2}[/.-]\d{1,4}|\d{1,2}\s+[A-Za-z]{3,9}\.?\s+\d{4}|[A-Za-z]{3,9}\.?\s+\d{1,2},?\s+\d{4})\b")


def tokens(text):
    """Token ids for the text: words, numbers and marks, long words in pieces of four, each id from its spelling."""
    pieces = []
    for word in re.findall(r"\w+|[^\w\s]", text):
        pieces.extend(word[start:start + 4] for start in range(0, len(word), 4))
    return [zlib.crc32(piece.encode("utf-8")) % 151643 for piece in pieces]


def answer(prompt, schema):
    """The reply to a prompt: JSON filling the schema when one is asked for, else the first document's kind."""
    context = Context(prompt)
    if schema is None:
        return context.kind(context.whole)
    return json.dumps(Filler(context).fill(schema, [], context.whole))


def words(text):
    return [SYNONYMS.get(word, word) for word in re.findall(r"[a-z0-9]+|#", (text or "").lower())]


def title_case(text):
    return " ".join(word[:1].upper() + word[1:].lower() if word.isupper() or word.islower() else word
                    for word in text.split())


class Text:
    """One document or page: its lines, its printed labels and values, its table."""

    def __init__(self, name, body):
        self.name = name
        self.body = body.strip("\n")
        self.lines = [line.strip() for line in self.body.split("\n") if line.strip()]

    def labelled(self):
        """(label, value, line index) for every line that prints a label and then a value (or a value below it)."""
        found, cells = [], [split_cells(line) for line in self.lines]
        for index, line in enumerate(self.lines):
            if is_row(cells[index]) or index + 1 < len(cells) and is_heading(cells[index], cells[index + 1]):
                continue
            match = LABEL.match(line)
            if not match or re.search(r"\d", match.group(1)) and not re.search(r"[a-z]{2}", match.group(1).lower()):
                continue
            label, value = match.group(1).strip(), match.group(2).strip()
            if not value and index + 1 < len(self.lines) and not LABEL.match(self.lines[index + 1]):
                value = self.lines[index + 1]
            if value and len(label.split()) <= 5:
                found.append((label, value, index))
        return found

    def table(self):
        """The column headings and the rows printed under them (cells split on wide gaps or bars)."""
        cells = [split_cells(line) for line in self.lines]
        for index, row in enumerate(cells):
            if index + 1 < len(cells) and is_heading(row, cells[index + 1]):
                rows = []
                for following in cells[index + 1:]:
                    if not is_row(following):
                        break
                    rows.append(following)
                return row, rows
        return [], [row for row in cells if is_row(row)]


def split_cells(line):
    """A line's cells: split on wide gaps or bars, or else its trailing figures split from the words before them."""
    cells = [cell.strip() for cell in re.split(r"\s{2,}|\s*\|\s*|\t", line) if cell.strip()]
    if len(cells) == 1:
        parts, figures = line.split(), []
        while len(parts) > 1 and AMOUNT.fullmatch(parts[-1]):
            figures.insert(0, parts.pop())
        cells = [" ".join(parts)] + figures if figures else cells
    return cells


def is_heading(cells, following):
    return len(cells) >= 2 and not any(re.search(r"\d|:", cell) for cell in cells) and is_row(following)


def is_row(cells):
    return (len(cells) >= 2 and re.search(r"[A-Za-z]", cells[0]) and not set(words(cells[0])) & NOT_ROWS
            and all(AMOUNT.fullmatch(cell) for cell in cells[1:]) and ":" not in cells[0])


class Context:
    """What a prompt carries: its documents (or pages), its numbered candidates, its configured fields' kinds."""

    def __init__(self, prompt):
        self.prompt = prompt
        self.documents, self.pages = [], []
        opened, body = None, []
        for line in prompt.split("\n") + ["--- END ---"]:
            marker = MARKER.match(line.strip())
            if marker:
                if opened is not None and "".join(body).strip():
                    target = self.pages if opened.startswith("PAGE") else self.documents
                    target.append(Text(opened, "\n".join(body)))
                label = marker.group(1) or "PAGE " + marker.group(2)
                opened, body = (None if label.startswith("END") else label), []
            elif opened is not None:
                body.append(line)
        texts = self.documents or self.pages
        self.whole = Text("", "\n".join(text.body for text in texts)) if texts else Text("", prompt)
        self.numbered = re.findall(r"^\s*(\d+)\.\s+(.+)$", prompt, re.M)
        self.field_kinds = {}
        for configured in re.findall(r"\{\"name\":\"([^\"]+)\",\"kind\":\"([^\"]+)\"", prompt):
            self.field_kinds.setdefault(configured[0], configured[1])
        for name, meaning in re.findall(r"^([^:\n]{1,80}): .*?\((a date|a monetary amount|a number)\)", prompt, re.M):
            self.field_kinds.setdefault(name, {"a date": "date", "a monetary amount": "currency"}.get(meaning, "number"))
        self.plain_money = "without currency symbols" in prompt

    def document(self, name):
        return next((text for text in self.documents if text.name.split(" ", 1)[-1] == name), None)

    def kind(self, text):
        """The kind a document prints as its title (a short heading naming a document kind), else its first heading."""
        for line in text.lines[:12]:
            heading = re.sub(r"[^A-Za-z ]", " ", line).split()
            if 0 < len(heading) <= 4 and not re.search(r"[\d:]", line) and set(w.lower() for w in heading) & KIND_WORDS:
                return title_case(" ".join(heading))
        for line in text.lines:
            named = [w for w in re.findall(r"[A-Za-z]+", line) if w.lower() in KIND_WORDS]
            if named:
                return title_case(named[0])
        heading = next((line for line in text.lines if line.isupper() and not re.search(r"\d", line)), None)
        return title_case(heading) if heading else "Document"

    def choose(self, options, text):
        """The option whose words the document prints most (its title counting most); None when none is printed."""
        title = self.kind(text).lower()
        body = " ".join(text.lines).lower()
        scored = []
        for option in options:
            if option is None:
                continue
            option_words = [w for w in words(option) if len(w) > 2]
            score = sum(body.count(w) for w in option_words) + sum(3 for w in option_words if w in title)
            if option.lower() == title:
                score += 10
            scored.append((score, option))
        best = max(scored, default=(0, None), key=lambda pair: pair[0])
        return best[1] if best[0] > 0 else None

    def value(self, field, text):
        """The value printed after the label that best matches the field's name, of the field's kind."""
        wanted = set(words(field))
        kind = self.field_kinds.get(field) or ("date" if "date" in wanted else
                                               "currency" if wanted & {"total", "amount", "subtotal", "balance"} else "text")
        best = None
        for label, value, _ in text.labelled():
            label_words = set(words(label))
            shared = wanted & label_words
            # A label naming another kind of document ("Receipt No" for an invoice's number) is not this field's.
            if not shared or label_words & KIND_WORDS - wanted and wanted & KIND_WORDS:
                continue
            if kind == "date":
                found = DATE.search(value)
                value = found.group(0) if found else None
            elif kind in ("currency", "number", "decimal", "integer"):
                found = [m.group(0).strip() for m in AMOUNT.finditer(value) if re.search(r"\d", m.group(0))]
                value = found[-1] if found else None
                if value and self.plain_money:
                    value = re.sub(r"[$€£¥,\s]", "", value)
            score = len(shared) / len(wanted | label_words)
            if value and (best is None or score > best[0]):
                best = (score, value)
        return best[1] if best else None

    def field_names(self, text):
        return [title_case(re.sub(r"[^\w /&%-]", "", label)).strip() for label, _, _ in text.labelled()]


class Filler:
    """Fills a JSON schema from the context, property by property, by what each property names."""

    def __init__(self, context):
        self.context = context

    def fill(self, schema, path, text):
        for key in ("oneOf", "anyOf"):
            if key in schema:
                return self.fill(schema[key][0], path, text)
        if "const" in schema:
            return schema["const"]
        kind = schema.get("type")
        nullable = isinstance(kind, list) and "null" in kind or "enum" in schema and None in schema["enum"]
        if isinstance(kind, list):
            kind = next((k for k in kind if k != "null"), "null")
        name = path[-1] if path else ""
        if "enum" in schema:
            return self.enumerated(schema["enum"], path, text, nullable)
        if kind == "object" or "properties" in schema:
            return self.object(schema, path, text)
        if kind == "array":
            return self.array(schema, path, text)
        if kind in ("integer", "number"):
            return self.number(schema, path, text)
        if kind == "boolean":
            return self.boolean(name, text)
        if kind == "null":
            return None
        value = self.string(path, text)
        if value is None and not nullable:
            value = ""
        if isinstance(value, str) and schema.get("maxLength"):
            value = value[:schema["maxLength"]]
        return value

    def object(self, schema, path, text):
        result = {}
        for key, property_schema in (schema.get("properties") or {}).items():
            document = self.context.document(key)
            result[key] = self.fill(property_schema, path + [key], document or text)
        return result

    def enumerated(self, options, path, text, nullable):
        name = path[-1] if path else ""
        parent = path[-2] if len(path) > 1 else ""
        if name == "reason":
            return self.reason(options, text)
        if name == "decision":
            return "start" if self.starts(text) else "continue"
        if name == "name" and parent == "fields":
            return options[0]
        chosen = self.context.choose(options, text)
        if chosen is None:
            chosen = next((option for option in options
                           if isinstance(option, str) and (option.lower().startswith("none") or option.lower() == "unknown")),
                          None if nullable else next(option for option in options if option is not None))
        return chosen

    def string(self, path, text):
        name = path[-1] if path else ""
        parent = path[-2] if len(path) > 1 else ""
        lowered = name.lower()
        if lowered in ("documenttype", "document_type", "type", "kind") or parent.lower() == "documenttype":
            known = self.known_kinds()
            own = self.context.kind(text)
            return (self.context.choose(known, text) or own) if known else own
        if lowered in ("documentsubtype", "subtype"):
            return self.subtype(text)
        if lowered in ("evidencetext", "evidence", "reason"):
            return text.lines[0] if text.lines else None
        return self.context.value(name, text)

    def number(self, schema, path, text):
        name = (path[-1] if path else "").lower()
        if "confidence" in name:
            return 0.9
        low, high = schema.get("minimum", 0), schema.get("maximum", 10 ** 6)
        return max(low, min(high, 1))

    def boolean(self, name, text):
        lowered = name.lower()
        if "repeating" in lowered:
            if not self.context.documents:
                return bool(re.search(r"^[A-Z ]*COLUMN[A-Z ]*\n\s*1\.", self.context.prompt, re.M))
            return any(text.table()[1] for text in self.context.documents)
        if "complete" in lowered:
            # The pages are one complete document when none after the first opens another.
            return not any(self.starts(page) for page in self.context.pages[1:])
        return False

    def array(self, schema, path, text):
        name = path[-1] if path else ""
        items = schema.get("items") or {}
        low, high = schema.get("minItems", 0), schema.get("maxItems", 10 ** 6)
        if "prefixItems" in schema:
            # A fixed sequence (a lone field's file name: the field, then the type): each place filled by its own schema.
            return [self.fill(slot, path + ["[]"], text) for slot in schema["prefixItems"]][:high]
        if name == "pages":
            values = [self.fill(items, path + ["[]"], page) for page in self.context.pages]
            for number, value in zip(range(len(values)), values):
                if isinstance(value, dict) and "page" in value:
                    value["page"] = int(re.sub(r"\D", "", self.context.pages[number].name) or number + 1)
        elif name == "documents":
            values = []
            for number, document in enumerate(self.context.documents, 1):
                value = self.fill(items, path + ["[]"], document)
                if isinstance(value, dict) and "documentNumber" in value:
                    value["documentNumber"] = number
                values.append(value)
        elif name == "lineItems":
            values = self.line_items(text)
        elif name == "fields" and "isLineItem" in (items.get("properties") or {}):
            headings, _ = self.context.whole.table()
            values = [{"name": field, "isLineItem": False} for field in self.useful_fields()]
            values += [{"name": title_case(heading), "isLineItem": True} for heading in headings]
        elif name == "fields":
            values = self.field_entries(items, text)
        elif name == "documentTypes":
            values = self.document_types(items)
        elif name in ("documentFields", "proposedDocumentFields"):
            values = self.useful_fields()
        elif name in ("repeatingTableColumns", "lineItemFields"):
            headings, rows = self.context.whole.table()
            values = [title_case(heading) for heading in headings] if rows else []
        elif name.endswith("Numbers"):
            values = self.numbers(name, schema)
        elif name in ("folderParts", "fileNameParts"):
            values = self.filing_parts(name, items)
        elif name == "rules":
            values = [self.fill(option, path + ["[]"], text) for option in items.get("oneOf", [items])]
        else:
            values = [self.fill(items, path + ["[]"], text) for _ in range(low)]
        if schema.get("uniqueItems"):
            unique = []
            for value in values:
                if value not in unique and not (isinstance(value, str) and value.lower() in [u.lower() for u in unique if isinstance(u, str)]):
                    unique.append(value)
            values = unique
        return values[:high]

    def known_kinds(self):
        marker = self.context.prompt.find("KNOWN KINDS")
        if marker < 0:
            return []
        return [item for item in re.findall(r"^- (.+)$", self.context.prompt[marker:].split("--- ")[0], re.M)]

    def subtype(self, text):
        kind = self.context.kind(text)
        for line in text.lines[:12]:
            if kind.lower() in line.lower() and len(line.split()) <= 6 and not re.search(r"[\d:]", line):
                return title_case(line)
        return kind

    def starts(self, text):
        """A page starts a document when it is the first, or prints a title naming a document kind near its top."""
        if not self.context.pages or text is self.context.pages[0]:
            return True
        return any(set(w.lower() for w in re.findall(r"[A-Za-z]+", line)) & KIND_WORDS and len(line.split()) <= 4
                   and not re.search(r"[\d:]", line) for line in text.lines[:12])

    def reason(self, options, text):
        starting = self.starts(text)
        wanted = ("heading", "new", "number") if starting else ("continues", "same")
        for word in wanted:
            chosen = next((option for option in options if option and word in option.lower()), None)
            if chosen:
                return chosen
        return next(option for option in options if option)

    def line_items(self, text):
        _, rows = text.table()
        items = []
        for row in rows:
            numbers = [float(re.sub(r"[^\d.-]", "", cell)) for cell in row[1:] if re.sub(r"[^\d.-]", "", cell)]
            quantity = unit = None
            amount = numbers[-1] if numbers else None
            if len(numbers) >= 3:
                quantity, unit = numbers[-3], numbers[-2]
            elif len(numbers) == 2:
                quantity = numbers[0]
            items.append({"description": row[0], "quantity": quantity, "unitPrice": unit, "amount": amount})
        return items

    def field_entries(self, items, text):
        names_schema = (items.get("properties") or {}).get("name", {})
        names = names_schema.get("enum") or list(self.context.field_kinds)
        selected = self.selected_type_fields(text) or names
        entries = []
        for name in selected:
            if name in names:
                entries.append({"name": name, "value": self.context.value(name, text)})
        return entries

    def selected_type_fields(self, text):
        start = self.context.prompt.find("Configured document types and their owned fields: ")
        if start < 0:
            return None
        try:
            types, _ = json.JSONDecoder().raw_decode(self.context.prompt[start + len("Configured document types and their owned fields: "):])
        except ValueError:
            return None
        chosen = self.context.choose([t["name"] for t in types], text) or types[0]["name"]
        return [field["name"] for t in types if t["name"] == chosen for field in t.get("fields") or []
                if field.get("kind") != "line-items"]

    def useful_fields(self):
        names = []
        for text in self.context.documents or [self.context.whole]:
            for name in self.context.field_names(text):
                if name and name.lower() not in [n.lower() for n in names]:
                    names.append(name)
        return names or [item for _, item in self.context.numbered]

    def document_types(self, items):
        candidates = re.findall(r"General type: ([^;\n]+); Specific subtype: ([^\n]+)", self.context.prompt)
        if candidates:
            kinds = [general.strip() for general, _ in candidates]
        else:
            kinds = [self.context.kind(text) for text in self.context.documents]
            candidates = [(kind, self.subtype(text)) for kind, text in zip(kinds, self.context.documents)]
        if items.get("type") == "object":
            seen, values = set(), []
            for general, specific in candidates:
                if general.strip().lower() not in seen:
                    seen.add(general.strip().lower())
                    values.append({"documentType": title_case(general.strip()), "documentSubtype": specific.strip()})
            return values
        return [title_case(kind) for kind in kinds]

    def numbers(self, name, schema):
        """Candidate numbers from the numbered list of the section the property names (fields, or table columns)."""
        sections = re.split(r"\n(?=[A-Z][A-Z ]+\n)", self.context.prompt)
        table = "column" in name.lower()
        for section in sections:
            heading = section.split("\n", 1)[0]
            if heading.isupper() and ("COLUMN" in heading) == table:
                numbers = [int(number) for number, _ in re.findall(r"^(\d+)\.\s+(.+)$", section, re.M)]
                return numbers[:max(schema.get("minItems", 0), len(numbers))]
        return []

    def filing_parts(self, name, items):
        """Folder and file-name parts for one type's rule, from its options and the job profile's fields:
        folders by type and then year, file names by the type's identifier and then its date."""
        options = items.get("oneOf", [items])
        profile = {}
        start = self.context.prompt.find("Job and deterministic profiles:")
        if start >= 0:
            try:
                loaded, _ = json.JSONDecoder().raw_decode(self.context.prompt[start + len("Job and deterministic profiles:"):].lstrip())
                profile = {field["id"]: field for t in loaded.get("documentTypes", []) for field in t.get("fields", [])}
            except ValueError:
                pass

        def part(option):
            properties = option.get("properties", {})
            kind = properties.get("kind", {}).get("const")
            field_id = properties.get("fieldId", {}).get("const")
            value = {"kind": kind}
            if field_id:
                value["fieldId"] = field_id
            formats = properties.get("format", {}).get("enum")
            if formats:
                value["format"] = formats[0] if name == "folderParts" else formats[-1]
            return value, profile.get(field_id, {})

        # Fields the sampled pages printed come first; a field they never printed is passed over while others were.
        parts = sorted((part(option) for option in options),
                       key=lambda pair: -pair[1].get("examplesAvailableWithinProfileLimit", 0))
        sampled = any(field.get("examplesAvailableWithinProfileLimit") for _, field in parts)
        parts = [(value, field) for value, field in parts if field.get("filingSelectionAllowed", True)
                 and (not sampled or not value.get("fieldId") or field.get("examplesAvailableWithinProfileLimit"))]
        dates = [value for value, field in parts if "format" in value]
        others = [value for value, field in parts if value.get("fieldId") and "format" not in value
                  and field.get("kind") not in ("currency", "number")]
        kinds = [value for value, _ in parts if value["kind"] != "field"]
        if name == "folderParts":
            chosen = kinds[:1] + (dates[:1] or others[:1])
        else:
            chosen = others[:1] + dates[:1] + ([] if others or dates else kinds[:1])
            if len(chosen) < 2:
                chosen += [value for value in kinds + others if value not in chosen][:2 - len(chosen)]
        return chosen
