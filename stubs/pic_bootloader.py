#!/usr/bin/env python3
"""Stand-in for the PIC bootloader on a USB-serial port: there is no board and no adapter here.

Makes a pseudo-terminal and links it as /dev/ttyUSB0 (or the path given), so that Mono's
SerialPort.GetPortNames lists it. Each time the port is opened, as a board resets when its
adapter's port opens, it waits a short boot time and sends XON and "BOOTLOADER READY" + CRLF. It then
checks each CRLF-ended line as an Intel HEX record and answers a good one with ACK. On standard
output it prints "linked <path>", "opened", "closed", "record <line>" and "bad <line>".
The link is removed when it stops (SIGTERM or SIGINT).
"""
import os, pty, select, signal, sys, time, tty

BOOT_SECONDS = 0.3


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


def serve(master):
    """Waits for the port to be opened, greets, takes records until it is closed."""
    poller = select.poll()
    poller.register(master, select.POLLIN)
    while any(events & select.POLLHUP for _, events in poller.poll(100)):  # nobody has it open
        time.sleep(0.05)
    say("opened")
    time.sleep(BOOT_SECONDS)
    os.write(master, b"\x11BOOTLOADER READY\r\n")
    pending = b""
    while True:
        try:
            chunk = os.read(master, 4096)
        except OSError:  # EIO: the port was closed
            break
        pending += chunk
        while b"\r\n" in pending:
            line, pending = pending.split(b"\r\n", 1)
            if is_record(line):
                say("record " + line.decode("ascii"))
                os.write(master, b"\x06")
            else:
                say("bad " + line.decode("ascii", "replace"))
    say("closed")


def main():
    link = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyUSB0"
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), link)
    os.close(slave)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        say("linked " + link)
        while True:
            serve(master)
    except KeyboardInterrupt:
        pass
    finally:
        os.unlink(link)


if __name__ == "__main__":
    main()
