#!/usr/bin/env python3
"""Stand-in for the PIC bootloader on a USB-serial port: there is no board and no adapter here.

Makes a pseudo-terminal and links it as /dev/ttyUSB0 (or the path given), so that Mono's
SerialPort.GetPortNames lists it. Each time the port is opened, as a board resets when its
adapter's port opens, it waits a short boot time and sends GREETING: XON and "BOOTLOADER READY"
ended by CRLF. It then checks each CRLF-ended line as an Intel HEX record and answers a good one
with ACK. On standard output it prints "linked <path>", "opened", "closed", "record <line>" and
"bad <line>". Opens and closes are seen through inotify, so that a close followed at once by an
open is not missed. The link is removed when it stops (SIGTERM or SIGINT).
"""
import ctypes, os, pty, select, signal, struct, sys, time, tty

BOOT_SECONDS = 0.3
GREETING = [b"\x11BOOTLOADER READY\r\n"]  # chunks sent 0.2 s apart; a test may split it
IN_CLOSE, IN_OPEN = 0x18, 0x20


def is_record(line):
    if not line.startswith(b":"):
        return False
    try:
        data = bytes.fromhex(line[1:].decode("ascii"))
    except ValueError:
        return False
    return len(data) >= 5 and data[0] == len(data) - 5 and sum(data) % 256 == 0


def say(text):
    print(text, flush=True)


def serve(master, watch):
    opens, pending, greeting = 0, b"", []
    while True:
        timeout = max(0.0, greeting[0][0] - time.time()) if greeting else None
        ready = select.select([watch] + ([master] if opens else []), [], [], timeout)[0]
        if watch in ready:
            events = os.read(watch, 4096)
            for offset in range(0, len(events), 16):
                if struct.unpack_from("iIII", events, offset)[1] & IN_OPEN:
                    opens += 1
                    say("opened")
                    start = time.time() + BOOT_SECONDS
                    greeting = [(start + 0.2 * i, chunk) for i, chunk in enumerate(GREETING)]
                    pending = b""
                else:
                    opens -= 1
                    if opens == 0:
                        say("closed")
                        greeting = []
        if master in ready:
            try:
                pending += os.read(master, 4096)
            except OSError:  # EIO: just closed, inotify tells it next; EAGAIN: reopened since
                continue
            while b"\r\n" in pending:
                line, pending = pending.split(b"\r\n", 1)
                if is_record(line):
                    say("record " + line.decode("ascii"))
                    os.write(master, b"\x06")
                else:
                    say("bad " + line.decode("ascii", "replace"))
        while greeting and greeting[0][0] <= time.time():
            os.write(master, greeting.pop(0)[1])


def main():
    link = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyUSB0"
    master, slave = pty.openpty()
    os.set_blocking(master, False)
    tty.setraw(slave)
    name = os.ttyname(slave)
    os.close(slave)
    libc = ctypes.CDLL(None, use_errno=True)
    watch = libc.inotify_init()
    libc.inotify_add_watch(watch, name.encode(), IN_OPEN | IN_CLOSE)
    os.symlink(name, link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        say("linked " + link)
        serve(master, watch)
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(link)


if __name__ == "__main__":
    main()
