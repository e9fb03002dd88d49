#!/usr/bin/env python3
"""Stand-in for BraneVan Terminal's desktop frontend, which is not in this repository.

It starts the backend with pipes, prints every line the backend sends (terminal output also as
decoded text, each acknowledged with an `ack`), and sends one typed command a line:
`ACTION {json data}`, or `close`. It waits for each command's response before reading the next
line. Native requests are answered from an in-memory keyring and clipboard; confirmations, file
dialogs and secret prompts take the next typed line (`yes` confirms; an empty line cancels).
Usage: python3 stubs/frontend.py [backend command...]
"""
import base64, json, os, queue, subprocess, sys, threading

here = os.path.dirname(os.path.abspath(__file__))
command = sys.argv[1:] or ["dotnet", os.path.join(here, "..", "BraneVan.App", "bin", "Debug", "net10.0", "BraneVan.App.dll")]
backend = subprocess.Popen(command, stdin=subprocess.PIPE, stdout=subprocess.PIPE, text=True, bufsize=1)
events, keyring, clipboard, counter = queue.Queue(), {}, [""], [0]
# The reader thread sends acks and native replies while the main thread sends requests.
gate = threading.RLock()


def send(value):
    with gate:
        backend.stdin.write(json.dumps(value) + "\n")
        backend.stdin.flush()


def request(action, data):
    with gate:
        counter[0] += 1
        send({"id": str(counter[0]), "action": action, "data": data})
        return str(counter[0])


def native(message):
    kind, data = message["kind"], message["data"]
    if kind in ("credentialGet", "credentialSave", "credentialClear"):
        if kind == "credentialSave":
            keyring[data["id"]] = data["secret"]
        elif kind == "credentialClear":
            keyring.pop(data["id"], None)
        return {"ok": True, "secret": keyring.get(data["id"])}
    if kind == "clipboardWrite":
        clipboard[0] = data["text"]
        return None
    if kind == "clipboardRead":
        return clipboard[0]
    if kind == "message" and not data["confirm"]:
        return True
    events.put(("ask", message))
    return ...


def read():
    for line in backend.stdout:
        print("<", line.rstrip("\n"), flush=True)
        message = json.loads(line)
        if message.get("type") == "output":
            print(base64.b64decode(message["bytes"]).decode("utf-8", "replace"), end="", flush=True)
            request("ack", {"sessionId": message["sessionId"]})
        elif message.get("type") == "native":
            value = native(message)
            if value is not ...:
                send({"nativeReply": message["id"], "value": value})
        elif message.get("type") == "response":
            events.put(("response", message["id"]))
    os._exit(backend.wait())


def wait(until, timeout=None):
    while True:
        try:
            kind, value = events.get(timeout=timeout)
        except queue.Empty:
            return
        if kind == "response" and value == until:
            return
        if kind == "ask":
            print("?", value["kind"], json.dumps(value["data"]), flush=True)
            answer = sys.stdin.readline().rstrip("\n")
            send({"nativeReply": value["id"], "value": answer == "yes" if value["kind"] == "message" else answer or None})


threading.Thread(target=read, daemon=True).start()
for line in sys.stdin:
    action, _, data = line.strip().partition(" ")
    if not action:
        continue
    if action == "close":
        send({"close": True})
        wait(None, timeout=5)
        continue
    data = json.loads(data or "{}")
    if action == "input" and "text" in data:
        data["bytes"] = base64.b64encode(data.pop("text").encode()).decode()
    wait(request(action, data))
backend.stdin.close()
sys.exit(backend.wait())
