#!/usr/bin/env python3
"""Stand-in for the Discord app's local RPC pipe discord-ipc-0, which is the Unix socket
/tmp/CoreFxPipe_discord-ipc-0 under Mono. A frame is a 4-byte opcode, a 4-byte length, then UTF-8
JSON. A handshake (op 0) with a numeric client_id gets READY, any other a close frame (op 2) with
code 4000. SET_ACTIVITY gets a reply with its nonce; each activity is printed, so the card can be read.
"""
import json
import os
import socket
import struct
import threading

PATH = "/tmp/CoreFxPipe_discord-ipc-0"


def read(c, n):
    b = b""
    while len(b) < n:
        part = c.recv(n - len(b))
        if not part:
            return None
        b += part
    return b


def send(c, op, obj):
    body = json.dumps(obj).encode()
    c.sendall(struct.pack("<ii", op, len(body)) + body)


def serve(c):
    with c:
        while True:
            head = read(c, 8)
            if head is None:
                return
            op, n = struct.unpack("<ii", head)
            msg = json.loads(read(c, n) or b"null")
            if op == 0:
                if not str(msg.get("client_id", "")).isdigit():
                    send(c, 2, {"code": 4000, "message": "Invalid Client ID"})
                    return
                print("discord: app", msg["client_id"], "connected", flush=True)
                send(c, 1, {"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1}})
            else:
                act = msg.get("args", {}).get("activity")
                print("discord: " + (json.dumps(act, indent=1, ensure_ascii=False) if act else "activity cleared"), flush=True)
                send(c, 1, {"cmd": msg.get("cmd"), "data": act, "evt": None, "nonce": msg.get("nonce")})


if os.path.exists(PATH):
    os.unlink(PATH)
srv = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
srv.bind(PATH)
srv.listen()
print("discord: listening on", PATH, flush=True)
while True:
    threading.Thread(target=serve, args=(srv.accept()[0],), daemon=True).start()
