#!/usr/bin/env python3
"""Stand-in for a DL/T645 electricity meter on a serial line (this machine has no meter).

python3 stubs/meter.py LINK ADDRESS [DI=VALUE ...]

Opens a pseudo-terminal in raw mode, makes LINK a symlink to its slave side and serves until killed.
It answers each frame with a correct CS addressed to ADDRESS (12 digits) or AAAAAAAAAAAA: a read (11H)
of an identifier it holds with 91H, the identifier and VALUE's bytes; of any other identifier with
D1H and error byte 02H. Other control words get no answer. DI is written as the standard writes it
(00010000), VALUE as the hex data bytes that follow the identifier in the answer.
"""
import os
import sys
import tty


def frame(address, ctrl, data):
    body = bytes([0x68]) + bytes.fromhex(address)[::-1] + bytes([0x68, ctrl, len(data)])
    body += bytes((b + 0x33) & 0xFF for b in data)
    return b'\xFE' * 4 + body + bytes([sum(body) & 0xFF, 0x16])


def answer(address, values, request):
    to = request[1:7][::-1].hex().upper()
    if to not in (address, 'AAAAAAAAAAAA') or request[8] != 0x11:
        return None
    di = bytes((b - 0x33) & 0xFF for b in request[10:14])
    value = values.get(di[::-1].hex().upper())
    if value is None:
        return frame(address, 0xD1, bytes([0x02]))
    return frame(address, 0x91, di + value)


def main():
    link, address = sys.argv[1], sys.argv[2].upper()
    values = {}
    for arg in sys.argv[3:]:
        di, value = arg.split('=')
        values[di.upper()] = bytes.fromhex(value)
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    buf = bytearray()
    while True:
        buf += os.read(master, 1024)
        while True:
            start = buf.find(0x68)
            if start < 0:
                buf.clear()
                break
            del buf[:start]
            if len(buf) < 10:
                break
            size = buf[9] + 12
            if buf[7] != 0x68:
                del buf[0]
                continue
            if len(buf) < size:
                break
            request = bytes(buf[:size])
            if request[-1] != 0x16 or sum(request[:-2]) & 0xFF != request[-2]:
                del buf[0]
                continue
            del buf[:size]
            reply = answer(address, values, request)
            if reply:
                os.write(master, reply)


if __name__ == '__main__':
    main()
