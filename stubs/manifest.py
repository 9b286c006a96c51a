#!/usr/bin/env python3
"""Stand-in for the update server's publishing step: writes FOLDER/manifest.json with VERSION and the
path, size and sha256 of every file under FOLDER/files/, as the launcher reads it.
Usage: manifest.py FOLDER VERSION"""
import hashlib, json, os, sys

folder, version = sys.argv[1], sys.argv[2]
top = os.path.join(folder, "files")
files = []
for d, _, names in sorted(os.walk(top)):
    for n in sorted(names):
        p = os.path.join(d, n)
        with open(p, "rb") as f:
            sha = hashlib.sha256(f.read()).hexdigest()
        files.append({"path": os.path.relpath(p, top).replace(os.sep, "/"), "size": os.path.getsize(p), "sha256": sha})
with open(os.path.join(folder, "manifest.json"), "w") as f:
    json.dump({"version": version, "files": files}, f, indent=1)
