#!/usr/bin/env python3
# Stands in for the program's update server (UpdateRelease.DefaultRoot, https://updates.example/
# pc-maintenance/), which this machine cannot reach. It fills a folder with a small installer file
# PcMaintenanceSetup-X.Y.Z.exe and a latest.json holding that file's real sha256 and byte count,
# exactly as UpdateCore reads them ({"version": "X.Y.Z", "sha256": "<64 hex>", "bytes": N}), and
# serves that folder over plain HTTP on 127.0.0.1 only. The installer is not a real program; it only
# lets "Download and verify" fetch and check the bytes the release declares.
#
# Usage: update-server.py [--port N] [--version X.Y.Z] [--folder DIR]
#   --port 0 (the default is 8765) picks a free port. The first line printed is the root to give the
#   program: PC_MAINTENANCE_UPDATE_ROOT=http://127.0.0.1:PORT/
#   --version must be above the program's assembly version (1.0.0.0); the default is 1.1.0.
#   The folder defaults to
#   ${PC_MAINTENANCE_STUB_STATE:-${XDG_DATA_HOME:-$HOME/.local/share}/pc-maintenance-stubs}/update-server
import argparse
import functools
import hashlib
import http.server
import json
import os
import sys


def default_folder():
    state = os.environ.get("PC_MAINTENANCE_STUB_STATE")
    if not state:
        data = os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")
        state = os.path.join(data, "pc-maintenance-stubs")
    return os.path.join(state, "update-server")


def fill(folder, version):
    os.makedirs(folder, exist_ok=True)
    line = ("PC Maintenance setup stand-in, version %s\r\n" % version).encode("ascii")
    payload = b"MZ" + line * 100
    with open(os.path.join(folder, "PcMaintenanceSetup-%s.exe" % version), "wb") as f:
        f.write(payload)
    release = {"version": version, "sha256": hashlib.sha256(payload).hexdigest(), "bytes": len(payload)}
    with open(os.path.join(folder, "latest.json"), "w") as f:
        json.dump(release, f)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--version", default="1.1.0")
    parser.add_argument("--folder", default=default_folder())
    args = parser.parse_args()
    fill(args.folder, args.version)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.folder)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
