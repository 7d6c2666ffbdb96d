#!/usr/bin/env python3
"""Client for the Lanverel sensor service pipe (the Unix socket /tmp/CoreFxPipe_<name>).

Frames: 4-byte little-endian length, then UTF-8 JSON. Handshake: the server sends
handshake.challenge {id, nonce(base64), keptBecause}; the client answers
{"type":"handshake.response","signature": base64(HMAC-SHA256(key, nonce || "lanverel-sensor-handshake-v1"))}
and gets handshake.ok (or handshake.err and the pipe closes). Then one reply per request.

The key is DATA/SensorService/handshake.key, sealed by the DPAPI stand-in (machine scope:
"LDP1" | scope byte | 12-byte nonce | 16-byte tag | AES-256-GCM ciphertext) under the machine
secret /var/lib/lanverel-standin/dpapi-machine.key (or $LANVEREL_DPAPI_DIR/dpapi-machine.key).

usage: pipe_client.py [--pipe NAME] [--data DIR] [--key-hex HEX] [--dpapi-dir DIR]
                      [--bad-signature] [--timeout S] request-json...
  Each request is a JSON object (an "id" is added when missing) or a bare verb name.
  Prints each message received, one JSON line each. Exit 0 when the handshake succeeded.
"""
import argparse, base64, hashlib, hmac, json, os, socket, struct, sys

LABEL = b"lanverel-sensor-handshake-v1"


def load_key(data_dir, dpapi_dir):
    blob = open(os.path.join(data_dir, "SensorService", "handshake.key"), "rb").read()
    if blob[:4] != b"LDP1" or blob[4] != 1:
        raise SystemExit("handshake.key is not a machine-scope blob of the DPAPI stand-in")
    secret = open(os.path.join(dpapi_dir, "dpapi-machine.key"), "rb").read()
    from cryptography.hazmat.primitives.ciphers.aead import AESGCM
    nonce, tag, ct = blob[5:17], blob[17:33], blob[33:]
    return AESGCM(secret).decrypt(nonce, ct + tag, None)


def send(sock, obj):
    body = json.dumps(obj).encode()
    sock.sendall(struct.pack("<i", len(body)) + body)


def recv(sock):
    head = sock.recv(4, socket.MSG_WAITALL)
    if len(head) < 4:
        return None
    n = struct.unpack("<i", head)[0]
    body = b""
    while len(body) < n:
        chunk = sock.recv(n - len(body))
        if not chunk:
            return None
        body += chunk
    return json.loads(body)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--pipe", default=os.environ.get("LANVEREL_PIPE_NAME", "lanverel-sensor-v1"))
    ap.add_argument("--data", default="/usr/share/Lanverel")
    ap.add_argument("--key-hex")
    ap.add_argument("--dpapi-dir", default=os.environ.get("LANVEREL_DPAPI_DIR", "/var/lib/lanverel-standin"))
    ap.add_argument("--bad-signature", action="store_true", help="sign with a wrong key")
    ap.add_argument("--timeout", type=float, default=60)
    ap.add_argument("requests", nargs="*")
    a = ap.parse_args()

    try:
        key = bytes.fromhex(a.key_hex) if a.key_hex else load_key(a.data, a.dpapi_dir)
    except FileNotFoundError as e:
        print(json.dumps({"note": "no key to sign with (%s); the handshake is expected to fail" % e}), flush=True)
        key = bytes(32)
    if a.bad_signature:
        key = bytes(32)
    sock = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    sock.settimeout(a.timeout)
    sock.connect(os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_" + a.pipe))
    challenge = recv(sock)
    print(json.dumps(challenge), flush=True)
    if not challenge or challenge.get("type") != "handshake.challenge":
        return 1
    nonce = base64.b64decode(challenge["nonce"])
    sig = hmac.new(key, nonce + LABEL, hashlib.sha256).digest()
    send(sock, {"type": "handshake.response", "id": challenge["id"], "signature": base64.b64encode(sig).decode()})
    ok = recv(sock)
    print(json.dumps(ok), flush=True)
    if not ok or ok.get("type") != "handshake.ok":
        print(json.dumps({"closed": recv(sock) is None}), flush=True)
        return 1
    for i, raw in enumerate(a.requests):
        req = json.loads(raw) if raw.lstrip().startswith("{") else {"type": raw}
        req.setdefault("id", "r%d" % (i + 1))
        send(sock, req)
        reply = recv(sock)
        print(json.dumps(reply), flush=True)
        if reply is None:
            return 1
    return 0


if __name__ == "__main__":
    sys.exit(main())
