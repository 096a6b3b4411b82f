#!/usr/bin/env python3
"""Stand-in for one Dyn3 or Dyra dyno control unit on a serial port: a pseudo-terminal, linked as
LINK (e.g. COM3 in the program's working directory), that serves the unit's protocol as this
project's code sends and reads it: the firmware version, the Dyn3's jump to the boot loader and the
boot loader's 131-byte pages, whose 32 KiB image is written to --flash FILE after the last page.
A Dyn3 in application mode sends a few bytes unasked while idle, as the real unit does.

python3 stubs/ecu.py LINK Dyn3|Dyra [--number HEX] [--month N] [--year N] [--letter C] [--flash FILE]
"""
import argparse
import os
import pty
import select
import time
import tty

parser = argparse.ArgumentParser()
parser.add_argument("link")
parser.add_argument("kind", choices=["Dyn3", "Dyra"])
parser.add_argument("--number", default="01")
parser.add_argument("--month", type=int, default=1)
parser.add_argument("--year", type=int, default=20)
parser.add_argument("--letter")
parser.add_argument("--flash")
args = parser.parse_args()
number = int(args.number, 16)
letter = ord(args.letter) if args.letter else 0xCC

BOOT = bytes.fromhex("AA20551F")
PAGE = 131
LAST_PAGE = 0xF8


def version():
    """The version reply, in the shape that Firmware.ReadVersion or DynoCOM.dyn3FwRead reads."""
    if args.kind == "Dyra":
        r = [0xAA, number, args.month, args.year, 0, 0, 0]
        return bytes(r + [sum(r) & 0xFF])
    if number in (0x11, 0x12) or 0xC1 <= number <= 0xC3:
        r = [0xAA, number, args.month, args.year, 0, 0, letter]
        return bytes(r + [sum(r) & 0xFF, 0, 0])
    if number == 3 and args.month == 2 and args.year == 8:
        return bytes.fromhex("00030208AABBCC3E0000")
    r = [0xAA, number, 0xAA, 0, args.month, args.year, 0, 0, letter]
    return bytes(r + [(sum(r) - r[2] - r[3]) & 0xFF])


def commands(mode):
    """Command -> (reply, next mode) in application mode ("app") or in the boot loader ("boot")."""
    if mode == "boot":
        return {BOOT: (b"\x00", "pages")}
    if args.kind == "Dyra":
        return {bytes.fromhex("AA10550F"): (version(), "app"), BOOT: (b"\x00", "pages")}
    return {bytes.fromhex("AA0355" + "00" * 7 + "02"): (version(), "app"),
            bytes.fromhex("AA9B559A"): (b"\xAA", "boot"),
            bytes.fromhex("235A00"): (b"\xAA", "boot")}


def send(data):
    while data:
        try:
            data = data[os.write(master, data):]
        except BlockingIOError:
            select.select([], [master], [], 0.1)


def serve(buf, mode):
    """Answers every whole command or page at the start of buf; returns what is left and the mode."""
    while True:
        if mode == "pages":
            if len(buf) < PAGE:
                return buf, mode
            frame, buf = buf[:PAGE], buf[PAGE:]
            page, data = frame[1], frame[2:PAGE - 1]
            if (page + sum(data)) % 256 != frame[PAGE - 1]:
                continue
            image[page * 128:page * 128 + 128] = data
            if page == LAST_PAGE:
                send(b"\x00")
                if args.flash:
                    with open(args.flash, "wb") as f:
                        f.write(image)
                mode = "app"
            else:
                back = image[page * 128:page * 128 + 128]
                send(bytes([page]) + back + bytes([(page + sum(back)) % 256]))
            continue
        cmds = commands(mode)
        for cmd, (reply, after) in cmds.items():
            if buf.startswith(cmd):
                buf = buf[len(cmd):]
                send(reply)
                mode = after
                break
        else:
            if not buf or any(cmd.startswith(buf) for cmd in cmds):
                return buf, mode
            buf = buf[1:]


master, slave = pty.openpty()
tty.setraw(slave)
os.set_blocking(master, False)
if os.path.lexists(args.link):
    os.remove(args.link)
os.symlink(os.ttyname(slave), args.link)

image = bytearray(b"\xFF" * 0x8000)
buf, mode, last = b"", "app", 0.0
while True:
    if select.select([master], [], [], 0.02)[0]:
        buf += os.read(master, 4096)
        last = time.time()
        buf, mode = serve(buf, mode)
    elif args.kind == "Dyn3" and mode == "app" and time.time() - last > 0.1:
        try:
            os.write(master, b"\x11\x22\x33")
        except BlockingIOError:
            pass
