#!/usr/bin/env python3
"""Stand-in for the MCU behind a serial port (LAN bypass and firmware upgrade).

Mono opens a port name like "COM3" as a file of the current folder, so this opens a pseudo
terminal and links it there under each name that the model's profiles of the current folder
(MxMFUProfile/..., MxLBPprofile/...) give as "COM". It answers frames of command, length, data and
an 8-bit sum, keeping its state in the state files "mcu" and "mcu.image" (see stubs/README.md).
    mcu.py            serve until interrupted
    mcu.py --while P  serve in the background while process P lives (stubs/run starts it so)
"""
import json
import os
import select
import signal
import sys
import time
import tty

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'bin'))
import stubstate

MODES = ['relay_mode', 'wdt_reset_mode', 'wdt_relay_mode', 'app_wdt_mode', 'app_wdt_reset_mode',
         'app_wdt_relay_mode', 'power_off_relay_mode']
DEFAULTS = {'version': 'V1.0.0.000', 'power_off_relay_mode': '1'}
IMAGE = 'mcu.image'


def answer(cmd, data):
    """The reply data to one command (status 0 is success), None for an unknown command."""
    state = stubstate.read_kv('mcu')
    get = lambda key: state.get(key, DEFAULTS.get(key, '0'))
    if cmd == 0x00:  # firmware version, 10 bytes
        return get('version').encode('ascii', 'replace')[:10].ljust(10)
    if cmd == 0x01 and len(data) == 1:  # upgrade mode: 1 enter, 2 erase, 0 leave
        if data[0] == 1:
            stubstate.set_kv('mcu', upgrade=1)
        elif data[0] == 2 and get('upgrade') != '0':
            stubstate.write_text(IMAGE, '')
            stubstate.set_kv('mcu', upgrade=2, packets=0)
        elif data[0] == 0:
            if get('upgrade') == '2' and get('packets') != '0':  # runs the new image's version
                with open(stubstate.path(IMAGE), 'rb') as f:
                    stubstate.set_kv('mcu', version=bytes(b if 32 <= b < 127 else 63 for b in f.read(10)).decode())
            stubstate.set_kv('mcu', upgrade=0)
        else:
            return b'\x01'
        return b'\x00'
    if cmd == 0x81 and len(data) == 129:  # firmware packet: number (low 8 bits), 128 bytes
        packets = int(get('packets'))
        if get('upgrade') != '2' or data[0] != packets & 0xFF:
            return b'\x01'
        with open(stubstate.path(IMAGE), 'ab') as f:
            f.write(data[1:])
        stubstate.set_kv('mcu', packets=packets + 1)
        return b'\x00'
    if 0x10 <= cmd < 0x10 + len(MODES):  # get a mode (the App WDT mode with its timeout)
        name = MODES[cmd - 0x10]
        return bytes([int(get(name))] + ([int(get('app_wdt_timeout'))] if name == 'app_wdt_mode' else []))
    if 0x20 <= cmd < 0x20 + len(MODES) and data:  # set a mode (the App WDT mode with its timeout)
        changes = {MODES[cmd - 0x20]: data[0]}
        if cmd == 0x23 and len(data) > 1:
            changes['app_wdt_timeout'] = data[1]
        stubstate.set_kv('mcu', **changes)
        return b'\x00'
    if cmd == 0x30:  # App WDT kick
        stubstate.set_kv('mcu', kicks=int(get('kicks')) + 1, last_kick='%.1f' % time.time())
        return b'\x00'
    return None


def serve(master, pid):
    buf = b''
    while pid is None or alive(pid):
        if not select.select([master], [], [], 0.5)[0]:
            continue
        buf += os.read(master, 4096)
        while len(buf) >= 2 and len(buf) >= buf[1] + 3:
            frame, buf = buf[:buf[1] + 3], buf[buf[1] + 3:]
            if sum(frame[:-1]) & 0xFF != frame[-1]:
                buf = b''
                break
            reply = answer(frame[0], frame[2:-1])
            if reply is not None:
                out = bytes([frame[0], len(reply)]) + reply
                os.write(master, out + bytes([sum(out) & 0xFF]))


def alive(pid):
    try:
        os.kill(pid, 0)
        return True
    except ProcessLookupError:
        return False


def port_names():
    model = stubstate.read_kv('model').get('name', 'DEMO-1000')
    names = set()
    for profile in ('MxMFUProfile/MxMFUProfile', 'MxLBPprofile/MxLBPprofile'):
        try:
            with open('%s[%s].json' % (profile, model), encoding='utf-8-sig') as f:
                names.add(json.load(f)[model]['COM'])
        except (OSError, ValueError, KeyError):
            pass
    return sorted(names)


def main():
    names = port_names()
    if not names:
        sys.exit('mcu.py: no MxMFUProfile or MxLBPprofile of this model in ' + os.getcwd())
    master, slave = os.openpty()
    tty.setraw(slave)
    pts = os.ttyname(slave)
    for name in names:
        os.symlink(pts, name + '.tmp')
        os.replace(name + '.tmp', name)
    pid = int(sys.argv[2]) if sys.argv[1:2] == ['--while'] else None
    if pid is not None:
        if os.fork():
            return
        null = os.open(os.devnull, os.O_RDWR)
        for fd in (0, 1, 2):
            os.dup2(null, fd)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    try:
        serve(master, pid)
    except KeyboardInterrupt:
        pass
    finally:
        for name in names:
            if os.path.islink(name) and os.readlink(name) == pts:
                os.remove(name)


main()
