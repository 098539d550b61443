#!/usr/bin/env python3
# Stand-in for the game's update server, which cannot be had here.
# Writes FOLDER/manifest.txt for the files under FOLDER/files (the format at the top of src/Manifest.cs),
# then serves FOLDER on 127.0.0.1:PORT through Python's http.server, as src/Updater.cs reads it:
# <url>manifest.txt and <url>files/<path>.
# Usage: update_server.py FOLDER PORT [--version VERSION] [--notice TEXT]...
import argparse, functools, hashlib, http.server, os

args = argparse.ArgumentParser()
args.add_argument("folder")
args.add_argument("port", type=int)
args.add_argument("--version", default="1.0")
args.add_argument("--notice", action="append", default=[])
args = args.parse_args()

files = os.path.join(args.folder, "files")
lines = ["version " + args.version] + ["notice " + n for n in args.notice]
for top, dirs, names in sorted(os.walk(files)):
    for name in sorted(names):
        path = os.path.join(top, name)
        with open(path, "rb") as f:
            data = f.read()
        relative = os.path.relpath(path, files).replace(os.sep, "/")
        lines.append("file %s %d %s" % (hashlib.sha256(data).hexdigest(), len(data), relative))
with open(os.path.join(args.folder, "manifest.txt"), "w", encoding="utf-8") as f:
    f.write("\n".join(lines) + "\n")

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.folder)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()
