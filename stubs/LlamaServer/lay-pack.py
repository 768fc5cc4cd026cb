#!/usr/bin/env python3
# Lays the llama-server stand-in (llama-server.py, reading.py) and a stand-in model file where the engine's
# ProvisionedPacks looks for the semantic runtime, the semantic model and the filing advisor's model:
#   <data root>/runtime/<pack>/ with the pack's receipt (.zaldaren-runtime-pack.json)
# and lists the same probes, versions, sizes and SHA-256 hashes in runtime-manifest.json beside the engine, as an
# installation of these packs does. Usage: lay-pack.py <data root> <engine folder>
import hashlib
import json
import os
import shutil
import stat
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
VERSION = "stand-in-1"
MODEL_FILE = "Qwen3.5-4B-Q4_K_M.gguf"


def lay(root, pack, probe, write):
    folder = os.path.join(root, "runtime", pack)
    path = os.path.join(folder, *probe.split("/"))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    write(path)
    with open(path, "rb") as laid:
        data = laid.read()
    entry = {"probe": probe, "version": VERSION, "sizeBytes": len(data), "sha256": hashlib.sha256(data).hexdigest()}
    with open(os.path.join(folder, ".zaldaren-runtime-pack.json"), "w", encoding="utf-8") as receipt:
        json.dump({"schemaVersion": 1, "packId": pack, **entry}, receipt, indent=2)
    return entry


def copy_server(path):
    shutil.copyfile(os.path.join(HERE, "llama-server.py"), path)
    os.chmod(path, os.stat(path).st_mode | stat.S_IXUSR | stat.S_IXGRP | stat.S_IXOTH)
    shutil.copyfile(os.path.join(HERE, "reading.py"), os.path.join(os.path.dirname(path), "reading.py"))


def write_model(path):
    with open(path, "w", encoding="utf-8") as model:
        model.write("Stand-in model for the llama-server stand-in (stubs/LlamaServer): it holds no weights.\n")


def main(argv):
    if len(argv) != 3:
        print("usage: lay-pack.py <data root> <engine folder>", file=sys.stderr)
        return 2
    root, engine = os.path.abspath(argv[1]), os.path.abspath(argv[2])
    packs = {
        "semantic-runtime": lay(root, "semantic-runtime", "cpu/llama-server.exe", copy_server),
        "semantic-model": lay(root, "semantic-model", MODEL_FILE, write_model),
        "filing-advisor-model": lay(root, "filing-advisor-model", MODEL_FILE, write_model),
    }
    manifest_path = os.path.join(engine, "runtime-manifest.json")
    manifest = {}
    if os.path.isfile(manifest_path):
        with open(manifest_path, encoding="utf-8") as existing:
            manifest = json.load(existing)
    manifest.setdefault("packs", {}).update(packs)
    # Written aside and moved in, so an engine starting meanwhile reads the old manifest or the new, never half of one.
    aside = "%s.%d" % (manifest_path, os.getpid())
    with open(aside, "w", encoding="utf-8") as written:
        json.dump(manifest, written, indent=2)
    os.replace(aside, manifest_path)
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
