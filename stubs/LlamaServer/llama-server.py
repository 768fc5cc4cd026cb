#!/usr/bin/env python3
# Stands in for the llama.cpp-style model server (llama-server) and its document-understanding model, which
# the engine's semantic reader, filing advisor and table reader start as
#   llama-server -m <model> --host 127.0.0.1 --port <p> ... --api-key <key>
# It answers GET health and POST v1/chat/completions, completion, tokenize and apply-template in the shapes
# those clients read. Each answer is computed from the request: the JSON schema the request asks for is
# filled with what the page text in the prompt holds (a document type, a field's labelled value, a table
# row, a page's start or continuation), never a fixed answer.
import json
import os
import re
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

import reading


def arguments(argv):
    options, index = {}, 1
    while index < len(argv):
        name = argv[index]
        if name.startswith("-") and index + 1 < len(argv) and not argv[index + 1].startswith("--"):
            options[name] = argv[index + 1]
            index += 2
        else:
            options[name] = ""
            index += 1
    return options


OPTIONS = arguments(sys.argv)
API_KEY = OPTIONS.get("--api-key")
MODEL = OPTIONS.get("-m") or OPTIONS.get("--model")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        pass

    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorised(self):
        if not API_KEY or self.headers.get("Authorization") == "Bearer " + API_KEY:
            return True
        self.send_json(401, {"error": {"code": 401, "message": "Invalid API Key", "type": "authentication_error"}})
        return False

    def do_GET(self):
        path = self.path.split("?")[0].strip("/")
        if path == "health":
            self.send_json(200, {"status": "ok"})
        elif path in ("v1/models", "models") and self.authorised():
            self.send_json(200, {"object": "list", "data": [{"id": os.path.basename(MODEL or "model"), "object": "model"}]})
        elif path not in ("v1/models", "models"):
            self.send_json(404, {"error": {"code": 404, "message": "File Not Found", "type": "not_found_error"}})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if not self.authorised():
            return
        path = self.path.split("?")[0].strip("/")
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            self.send_json(400, {"error": {"code": 400, "message": "Invalid JSON", "type": "invalid_request_error"}})
            return
        started = time.perf_counter()
        if path in ("v1/chat/completions", "chat/completions"):
            prompt = chat_prompt(body.get("messages") or [])
            content = reading.answer(prompt, response_schema(body))
            self.send_json(200, completion_envelope(body, prompt, content, started))
        elif path == "completion":
            prompt = body.get("prompt")
            prompt = prompt if isinstance(prompt, str) else json.dumps(prompt)
            schema = body.get("json_schema") or response_schema(body)
            content = reading.answer(prompt, schema) if schema is not None or body.get("n_predict", 1) else ""
            prompt_tokens = len(reading.tokens(prompt))
            self.send_json(200, {
                "content": content, "stop": True, "stop_type": "eos", "id_slot": body.get("id_slot", 0),
                "tokens_evaluated": prompt_tokens, "tokens_predicted": len(reading.tokens(content)),
                "timings": timings(prompt_tokens, len(reading.tokens(content)), started)})
        elif path == "tokenize":
            text = body.get("content", body.get("text", ""))
            self.send_json(200, {"tokens": reading.tokens(text if isinstance(text, str) else json.dumps(text))})
        elif path == "apply-template":
            self.send_json(200, {"prompt": "".join(
                "<|im_start|>%s\n%s<|im_end|>\n" % (message.get("role", "user"), message_text(message))
                for message in body.get("messages") or []) + "<|im_start|>assistant\n"})
        else:
            self.send_json(404, {"error": {"code": 404, "message": "File Not Found", "type": "not_found_error"}})


def message_text(message):
    content = message.get("content")
    if isinstance(content, list):
        return "\n".join(part.get("text", "") for part in content if isinstance(part, dict) and part.get("type") == "text")
    return content if isinstance(content, str) else ""


def chat_prompt(messages):
    return "\n\n".join(message_text(message) for message in messages)


def response_schema(body):
    format = body.get("response_format")
    if not isinstance(format, dict):
        return None
    if isinstance(format.get("json_schema"), dict):
        return format["json_schema"].get("schema", format["json_schema"])
    if "schema" in format:
        return format["schema"]
    return {"type": "object"} if format.get("type") == "json_object" else None


def timings(prompt_tokens, predicted_tokens, started):
    elapsed = max((time.perf_counter() - started) * 1000.0, 0.001)
    return {"prompt_n": prompt_tokens, "prompt_ms": elapsed / 2, "predicted_n": predicted_tokens,
            "predicted_ms": elapsed / 2, "predicted_per_second": predicted_tokens * 2000.0 / elapsed}


def completion_envelope(body, prompt, content, started):
    prompt_tokens, predicted = len(reading.tokens(prompt)), len(reading.tokens(content))
    finish = "length" if body.get("max_tokens") and predicted > int(body["max_tokens"]) else "stop"
    return {
        "id": "chatcmpl-%d" % threading.get_ident(), "object": "chat.completion", "created": int(time.time()),
        "model": body.get("model") or os.path.basename(MODEL or "model"),
        "choices": [{"index": 0, "message": {"role": "assistant", "content": content}, "finish_reason": finish}],
        "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": predicted, "total_tokens": prompt_tokens + predicted},
        "timings": timings(prompt_tokens, predicted, started),
    }


def main():
    if not MODEL or not os.path.isfile(MODEL):
        print("error: failed to load model '%s'" % MODEL, file=sys.stderr)
        return 1
    host, port = OPTIONS.get("--host", "127.0.0.1"), int(OPTIONS.get("--port", "8080"))
    server = ThreadingHTTPServer((host, port), Handler)
    server.daemon_threads = True
    print("main: server is listening on http://%s:%d - starting the main loop" % (host, port), file=sys.stderr, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
