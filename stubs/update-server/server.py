#!/usr/bin/env python3
"""Stand-in for the viewer's update server: its product database feed only.

From products.csv beside this file (header CNK;OMSCHRIJVINGNL;DATAVERSIE) it writes, in a fresh
temporary folder, products/<file>.csv.gz and products/latest.json (version, file, sha256, size,
products, computed from that file), then serves that folder over HTTP on 127.0.0.1 at the port
given. Point the viewer at it with LANMELOR_UPDATE_URL=http://127.0.0.1:PORT.

Usage: python3 stubs/update-server/server.py PORT
"""
import csv
import functools
import gzip
import hashlib
import http.server
import json
import os
import sys
import tempfile

here = os.path.dirname(os.path.abspath(__file__))


def publish(root):
    with open(os.path.join(here, "products.csv"), "rb") as f:
        # Lines starting with # describe the file and are not published.
        data = b"".join(line for line in f if not line.startswith(b"#"))
    rows = list(csv.DictReader(data.decode("utf-8").splitlines(), delimiter=";"))
    version = next((r["DATAVERSIE"].strip() for r in rows if r.get("DATAVERSIE", "").strip()), "")
    name = f"products-{version}.csv.gz"
    packed = gzip.compress(data)
    os.makedirs(os.path.join(root, "products"))
    with open(os.path.join(root, "products", name), "wb") as f:
        f.write(packed)
    manifest = {
        "version": version,
        "file": name,
        "sha256": hashlib.sha256(packed).hexdigest(),
        "size": len(packed),
        "products": sum(1 for r in rows if r["CNK"].strip() and r["OMSCHRIJVINGNL"].strip()),
    }
    with open(os.path.join(root, "products", "latest.json"), "w") as f:
        json.dump(manifest, f, indent=2)
    return manifest


def main():
    port = int(sys.argv[1])
    root = tempfile.mkdtemp(prefix="lanmelor-update-server-")
    print("published:", json.dumps(publish(root)), flush=True)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
    with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
        print(f"serving {root} on http://127.0.0.1:{port}", flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
