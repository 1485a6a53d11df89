#!/usr/bin/env python3
"""Stand-in for the launcher's update server, for runs and tests on this machine.

    python3 stubs/update_server.py SOURCE_DIR PUBLISH_DIR --version V
        [--launcher FILE --launcher-version N] [--port P]

Publishes every file under SOURCE_DIR into PUBLISH_DIR, gzipped as <path>.gz where that makes it
smaller, else plain; writes manifest.json (with a launcher entry, the file copied as
GalleonsWakeLauncher.exe, when one is given); then serves PUBLISH_DIR on 127.0.0.1 until stopped.
Port 0 takes a free one; the first line printed names the address."""
import argparse, functools, gzip, hashlib, http.server, json, os


def entry(data):
    return {"size": len(data), "sha256": hashlib.sha256(data).hexdigest()}


def publish(source, target, version, launcher=None, launcher_version=0):
    files = []
    for root, dirs, names in os.walk(source):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(root, name)
            path = os.path.relpath(full, source).replace(os.sep, "/")
            with open(full, "rb") as f:
                data = f.read()
            item = {"path": path, **entry(data)}
            out = os.path.join(target, path)
            os.makedirs(os.path.dirname(out), exist_ok=True)
            packed = gzip.compress(data)
            if len(packed) < len(data):
                item["gz"], data, out = len(packed), packed, out + ".gz"
            with open(out, "wb") as f:
                f.write(data)
            files.append(item)
    manifest = {"version": version, "exe": "GalleonsWake.exe", "files": files}
    if launcher:
        with open(launcher, "rb") as f:
            data = f.read()
        with open(os.path.join(target, "GalleonsWakeLauncher.exe"), "wb") as f:
            f.write(data)
        manifest["launcher"] = {"version": launcher_version, **entry(data)}
    with open(os.path.join(target, "manifest.json"), "w") as f:
        json.dump(manifest, f, indent=1)


def main():
    p = argparse.ArgumentParser(description="Publishes a folder as an update and serves it.")
    p.add_argument("source")
    p.add_argument("publish")
    p.add_argument("--version", required=True)
    p.add_argument("--launcher")
    p.add_argument("--launcher-version", type=int, default=0)
    p.add_argument("--port", type=int, default=8000)
    a = p.parse_args()
    os.makedirs(a.publish, exist_ok=True)
    publish(a.source, a.publish, a.version, a.launcher, a.launcher_version)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=a.publish)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler)
    print(f"Serving {a.publish} at http://127.0.0.1:{server.server_port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
