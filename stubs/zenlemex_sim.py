"""Stand-in for ZenleMex gateways: simulated devices for the bluetoothctl and bleak stand-ins.

This is not the device firmware. The devices are listed in a JSON file (ZENLEMEX_SIM_DEVICES,
default: devices.json beside this file): address, name, rssi, uuids and either "pin" (the PIN the
device asks for) or "passkey" (a code it shows for confirmation). Each device keeps its state under
ZENLEMEX_SIM_DIR (default ~/zenlemex-sim)/<address>: a "paired" marker, the files it received and
received.log, one line per file or restart. A "powered_off" marker in ZENLEMEX_SIM_DIR says the
adapter is off.
"""
import json
import os

SERVICE_UUID = "00000001-d551-4b67-b495-71402ca5b0fb"
FILE_CHAR_UUID = "00000002-d551-4b67-b495-71402ca5b0fb"


def devices():
    path = os.environ.get("ZENLEMEX_SIM_DEVICES") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "devices.json")
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def find(address):
    return next((d for d in devices() if d["address"].upper() == address.upper()), None)


def folder(address=""):
    root = os.environ.get("ZENLEMEX_SIM_DIR") or os.path.join(os.path.expanduser("~"), "zenlemex-sim")
    path = os.path.join(root, address.upper().replace(":", "_"))
    os.makedirs(path, exist_ok=True)
    return path


def needs_pairing(device):
    return bool(device.get("pin") or device.get("passkey"))


def is_paired(address):
    return os.path.exists(os.path.join(folder(address), "paired"))


def set_paired(address, paired):
    set_marker(os.path.join(folder(address), "paired"), paired)


def powered():
    return not os.path.exists(os.path.join(folder(), "powered_off"))


def set_powered(on):
    set_marker(os.path.join(folder(), "powered_off"), not on)


def set_marker(marker, present):
    if present:
        open(marker, "w").close()
    elif os.path.exists(marker):
        os.remove(marker)


class Receiver:
    """Reassembles what is written to the file characteristic: a header line
    "FILE <code> <size> <name>" and then <size> bytes, or the line "RESTART"."""

    def __init__(self, address):
        self.dir = folder(address)
        self.buffer = b""
        self.current = None

    def write(self, data):
        self.buffer += bytes(data)
        while True:
            if self.current is None:
                if b"\n" not in self.buffer:
                    return
                line, self.buffer = self.buffer.split(b"\n", 1)
                parts = line.decode("utf-8").split(" ", 3)
                if parts[0] == "RESTART":
                    self.log("RESTART")
                    continue
                if parts[0] != "FILE" or len(parts) != 4:
                    raise ValueError("unknown command: %r" % line)
                self.current = (int(parts[1]), int(parts[2]), os.path.basename(parts[3]))
            code, size, name = self.current
            if len(self.buffer) < size:
                return
            with open(os.path.join(self.dir, name), "wb") as f:
                f.write(self.buffer[:size])
            self.buffer = self.buffer[size:]
            self.current = None
            self.log("FILE %d %s %d" % (code, name, size))

    def log(self, line):
        with open(os.path.join(self.dir, "received.log"), "a", encoding="utf-8") as f:
            f.write(line + "\n")
