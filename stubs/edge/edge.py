#!/usr/bin/env python3
"""Stand-in for the Edge browser's side of native messaging: starts CalbeRio.exe under Wine in the
install folder, writes each JSON message (the arguments, else one a line on stdin) to its stdin with the
4-byte length prefix, and prints each framed reply on a line of its own.

    python3 stubs/edge/edge.py install '{"type":"version","body":{"userId":"…"}}' …
"""
import os, struct, subprocess, sys

folder, messages = sys.argv[1], sys.argv[2:] or [line.strip() for line in sys.stdin if line.strip()]
env = dict(os.environ, WINEDEBUG="-all")
env.setdefault("WINEPREFIX", os.path.join(os.path.dirname(os.path.abspath(folder)), ".wine"))
calberio = subprocess.Popen(["wine", "CalbeRio.exe"], cwd=folder, env=env, stdin=subprocess.PIPE, stdout=subprocess.PIPE)
for message in messages:
    data = message.encode()
    calberio.stdin.write(struct.pack("=I", len(data)) + data)
    calberio.stdin.flush()
    length = calberio.stdout.read(4)
    if len(length) < 4:
        break
    print(calberio.stdout.read(struct.unpack("=I", length)[0]).decode(), flush=True)
calberio.stdin.close()
print(f"CalbeRio exited with code {calberio.wait()}", file=sys.stderr)
