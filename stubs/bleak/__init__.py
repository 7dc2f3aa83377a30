"""Stand-in for the bleak package, over the simulated devices of zenlemex_sim.py.

BleakScanner.discover lists the devices of the data file; BleakClient connects to one (refused
while a device that asks for a PIN is not paired) and hands what is written to its file
characteristic to the device's Receiver, which stores the files.
"""
import asyncio

import zenlemex_sim as sim


class BleakError(Exception):
    pass


class BLEDevice:
    def __init__(self, address, name):
        self.address = address
        self.name = name


class AdvertisementData:
    def __init__(self, rssi, service_uuids):
        self.rssi = rssi
        self.service_uuids = service_uuids


class BleakScanner:
    @staticmethod
    async def discover(timeout=5.0, return_adv=False, **kwargs):
        await asyncio.sleep(min(timeout, 1.0))
        if not sim.powered():
            raise BleakError("Bluetooth adapter is powered off")
        found = {}
        for d in sim.devices():
            device = BLEDevice(d["address"], d.get("name"))
            found[d["address"]] = (device, AdvertisementData(d.get("rssi", -70), d.get("uuids", [])))
        return found if return_adv else [dev for dev, _ in found.values()]


class BleakClient:
    def __init__(self, address_or_device, timeout=10.0, **kwargs):
        self.address = getattr(address_or_device, "address", address_or_device)
        self.is_connected = False
        self._receiver = None

    async def connect(self, **kwargs):
        device = sim.find(self.address)
        if device is None or not sim.powered():
            raise BleakError("Device with address %s was not found." % self.address)
        if sim.needs_pairing(device) and not sim.is_paired(self.address):
            raise BleakError("Insufficient authentication: %s is not paired" % self.address)
        self._receiver = sim.Receiver(self.address)
        self.is_connected = True
        return True

    async def disconnect(self):
        self.is_connected = False
        return True

    async def write_gatt_char(self, char_specifier, data, response=None):
        if not self.is_connected:
            raise BleakError("Not connected")
        if str(char_specifier).lower() != sim.FILE_CHAR_UUID:
            raise BleakError("Characteristic %s was not found" % char_specifier)
        self._receiver.write(data)

    async def __aenter__(self):
        await self.connect()
        return self

    async def __aexit__(self, *exc):
        await self.disconnect()
