#!/usr/bin/python3
"""Stand-in for an ET1120 or ET1121 device (a device is not rebuilt): a Modbus RTU server, on Debian's
python3-pymodbus, on a pseudo-terminal that socat links as /dev/ttyUSB0.

It answers as the configuration tool expects: the model as big-endian ASCII pairs at input register
0x0E00 on, the number of extra modules at input register 4, and in every module k (from k * 4096 on an
ET1120, k * 1000 on an ET1121) holding register 28 its address and 29 its baud code. Every other
register starts at 0 and keeps what is written to it. Lines "<h|i|c|d> <register> <value>" written to
the named pipe set a register, as the world changes a device's inputs.
"""
import argparse
import asyncio
import os
import signal
import subprocess
import threading
import time

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.framer.rtu_framer import ModbusRtuFramer
from pymodbus.server import StartAsyncSerialServer

BAUD_CODE_38400 = 5  # the first rate of the tool's scan order

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("--model", default="ET1120", help="ET1120, ET1121, or the six characters of another model")
parser.add_argument("--address", type=int, default=1, help="slave address, 1-247")
parser.add_argument("--modules", type=int, default=1, help="number of extra modules")
parser.add_argument("--link", default="/dev/ttyUSB0", help="where socat links the tool's end")
parser.add_argument("--pty", default="/tmp/et1120-device.pty", help="where socat links the device's end")
parser.add_argument("--pipe", default="/tmp/et1120-device.pipe", help="named pipe of register changes")
args = parser.parse_args()

blocks = {kind: ModbusSequentialDataBlock(0, [0] * 65536) for kind in "hicd"}
stride = 4096 if args.model == "ET1120" else 1000
model = args.model.encode()
blocks["i"].setValues(0x0E00, [model[n] << 8 | model[n + 1] for n in range(0, 6, 2)])
blocks["i"].setValues(4, [args.modules])
for k in range(args.modules + 1):
    blocks["h"].setValues(k * stride + 28, [args.address, BAUD_CODE_38400])


def follow_pipe():
    if not os.path.exists(args.pipe):
        os.mkfifo(args.pipe)
    # opened for writing too, so that it never reaches an end where a next writer's line would be lost
    with open(os.open(args.pipe, os.O_RDWR)) as pipe:
        for line in pipe:
            kind, register, value = line.split()
            blocks[kind].setValues(int(register), [int(value)])


def stop(*_):
    # pymodbus can swallow a SystemExit raised in its event loop, so the stand-in ends here at once
    socat.terminate()
    socat.wait()
    os._exit(0)


server_end = args.pty
socat = subprocess.Popen(["socat", "pty,raw,echo=0,link=" + args.link, "pty,raw,echo=0,link=" + server_end])
signal.signal(signal.SIGTERM, stop)
try:
    while not (os.path.exists(args.link) and os.path.exists(server_end)):
        time.sleep(0.05)
    threading.Thread(target=follow_pipe, daemon=True).start()
    slave = ModbusSlaveContext(di=blocks["d"], co=blocks["c"], hr=blocks["h"], ir=blocks["i"], zero_mode=True)
    context = ModbusServerContext(slaves={args.address: slave}, single=False)
    print("ET1120 stand-in: %s at address %d on %s" % (args.model, args.address, args.link), flush=True)
    asyncio.run(StartAsyncSerialServer(context=context, framer=ModbusRtuFramer, port=server_end))
finally:
    socat.terminate()
