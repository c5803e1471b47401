#!/usr/bin/env python3
"""Stand-in for the board's bootloader, on a pseudo-terminal linked at LINK.

Usage: python3 board.py LINK OUTDIR [NUMBER]
'U' is answered ACK; 'M'/'S' NUMBER LEN(4 bytes, MSB first) then blocks of 128 bytes, each
followed by the low 8 bits of its sum, answered ACK or NAK; the image is written to
OUTDIR/master.bin or OUTDIR/slave.bin. 'E' NUMBER is answered ACK. Frames for other board
numbers are ignored.
"""
import os
import sys
import tty

ACK, NAK = b"\x06", b"\x15"
FILES = {b"M": "master.bin", b"S": "slave.bin"}


def checksum(block):
    return sum(block) & 0xFF


def read(fd, n):
    data = b""
    while len(data) < n:
        data += os.read(fd, n - len(data))
    return data


def serve(fd, outdir, number):
    while True:
        cmd = read(fd, 1)
        if cmd == b"U":
            os.write(fd, ACK)
        elif cmd in FILES:
            head = read(fd, 5)
            if head[0] != number:
                print("ignorato", cmd.decode(), "per la scheda", head[0], flush=True)
                continue
            size = int.from_bytes(head[1:], "big")
            print("ricevo", FILES[cmd], size, "byte", flush=True)
            os.write(fd, ACK)
            image = b""
            while len(image) < size:
                block = read(fd, min(128, size - len(image)))
                if read(fd, 1)[0] != checksum(block):
                    print("NAK blocco", len(image) // 128, flush=True)
                    os.write(fd, NAK)
                    continue
                image += block
                if len(image) == size:  # written before the last ACK
                    with open(os.path.join(outdir, FILES[cmd]), "wb") as f:
                        f.write(image)
                    print("scritto", FILES[cmd], flush=True)
                os.write(fd, ACK)
        elif cmd == b"E":
            if read(fd, 1)[0] == number:
                print("fine programmazione", flush=True)
                os.write(fd, ACK)


def main():
    link, outdir = sys.argv[1], sys.argv[2]
    number = int(sys.argv[3]) if len(sys.argv) > 3 else 1
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("scheda", number, "su", link, flush=True)
    serve(master, outdir, number)  # slave stays open, so the port can be closed and reopened


if __name__ == "__main__":
    main()
