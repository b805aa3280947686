#!/usr/bin/env python3
# Stand-in for the Selrivio Remote phone app: a console client speaking RemoteHost's protocol (src/Core/RemoteHost.cs).
import argparse, base64, hashlib, hmac, json, os, socket, struct, sys, tempfile, threading, time, urllib.parse, uuid

TYPES = {0x00: "Challenge", 0x01: "Hello", 0x02: "HelloAck", 0x03: "Paired", 0x10: "StreamStart", 0x11: "Video",
         0x12: "StreamStop", 0x13: "Status", 0x21: "RequestIDR", 0x30: "Input", 0x40: "Ping", 0x41: "Pong", 0x50: "Bye"}
CODE = {name: code for code, name in TYPES.items()}


def main():
    ap = argparse.ArgumentParser(description="Stands in for the Selrivio Remote phone app.")
    ap.add_argument("--qr", help="the link the pairing QR encodes (selrivio://pair?host=..&port=..&token=..)")
    ap.add_argument("--host", default="127.0.0.1", help="the IP the wizard shows")
    ap.add_argument("--port", type=int, default=47810)
    ap.add_argument("--pin", help="the PIN the wizard shows")
    ap.add_argument("--glasses", default="3840x1080", help="WIDTHxHEIGHT of the glasses, or 'none'")
    ap.add_argument("--name", default="Stand-in Phone")
    ap.add_argument("--seconds", type=float, default=30, help="stay connected this long after HelloAck, then Bye")
    ap.add_argument("--state", default=os.path.join(tempfile.gettempdir(), "selrivio-phone.json"),
                    help="where this phone keeps its id and pairing secret")
    a = ap.parse_args()
    print("Stand-in for the Selrivio Remote phone app (not the real app).", flush=True)

    state = json.load(open(a.state)) if os.path.exists(a.state) else {"id": str(uuid.uuid4())}
    hello = {"id": state["id"], "name": a.name}
    if a.qr:
        q = urllib.parse.urlparse(a.qr)
        params = urllib.parse.parse_qs(q.query)
        a.host, a.port, hello["token"] = params["host"][0] or a.host, int(params["port"][0]), params["token"][0]
    elif a.pin:
        hello["pin"] = a.pin

    sock = socket.create_connection((a.host, a.port), timeout=120)
    lock = threading.Lock()

    def send(name, payload=b""):
        with lock:
            sock.sendall(struct.pack(">IB", len(payload) + 1, CODE[name]) + payload)

    def recv():
        head = read_exact(sock, 5)
        length, code = struct.unpack(">IB", head)
        return TYPES.get(code, hex(code)), read_exact(sock, length - 1)

    kind, nonce = recv()
    assert kind == "Challenge", kind
    if "token" not in hello and "pin" not in hello:
        if "secret" not in state:
            sys.exit("no PIN or QR given and this phone is not paired yet")
        hello["proof"] = base64.b64encode(hmac.new(base64.b64decode(state["secret"]), nonce, hashlib.sha256).digest()).decode()
    send("Hello", json.dumps(hello).encode())
    how = "token" if "token" in hello else "PIN" if "pin" in hello else "stored secret"
    print(f"sent Hello to {a.host}:{a.port} by {how}; waiting for the host (Allow on the PC)", flush=True)

    def pinger():
        n = 0
        while True:
            time.sleep(5)
            n += 1
            try:
                send("Ping", struct.pack(">I", n))
            except OSError:
                return
    threading.Thread(target=pinger, daemon=True).start()

    got, deadline = {}, None
    try:
        while deadline is None or time.time() < deadline:
            if deadline is not None:
                sock.settimeout(max(0.1, deadline - time.time()))
            try:
                kind, payload = recv()
            except socket.timeout:
                break
            got[kind] = got.get(kind, 0) + 1
            if kind == "Video":
                flags, index = struct.unpack(">BQ", payload[:9])
                print(f"recv Video frame {index} {len(payload) - 9} B{' key' if flags & 1 else ''}", flush=True)
            elif kind in ("Paired", "StreamStart", "StreamStop", "Bye", "Pong"):
                print(f"recv {kind} {len(payload)} B: {payload[:200]!r}", flush=True)
            else:
                print(f"recv {kind} {len(payload)} B", flush=True)
            if kind == "Paired":
                state["secret"] = json.loads(payload)["secret"]
                json.dump(state, open(a.state, "w"))
                print(f"pairing secret saved to {a.state}", flush=True)
            elif kind == "HelloAck":
                glasses = None
                if a.glasses != "none":
                    w, h = (int(v) for v in a.glasses.lower().split("x"))
                    glasses = {"width": w, "height": h, "name": "Stand-in Glasses"}
                send("Status", json.dumps({"glasses": glasses}).encode())
                print(f"sent Status glasses={glasses}", flush=True)
                send("Ping", struct.pack(">I", 0))
                deadline = time.time() + a.seconds
            elif kind == "Bye":
                break
        if got.get("Bye") is None:
            send("Bye")
            print("sent Bye", flush=True)
    except (ConnectionError, EOFError) as e:
        print(f"connection ended: {e}", flush=True)
    sock.close()
    print("received: " + (", ".join(f"{k}×{v}" for k, v in got.items()) or "nothing"), flush=True)


def read_exact(sock, n):
    data = b""
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            raise EOFError("host closed the connection")
        data += chunk
    return data


if __name__ == "__main__":
    main()
