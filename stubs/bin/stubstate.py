"""Shared helpers of the command stand-ins in stubs/bin: the state folder named by STUB_STATE
(see stubs/README.md), its key=value files, the device list and the service records."""
import os
import time


def path(name):
    return os.path.join(os.environ.get('STUB_STATE') or 'state', name)


def read_text(name, default=None):
    try:
        with open(path(name), encoding='utf-8') as f:
            return f.read()
    except OSError:
        return default


def write_text(name, text):
    p = path(name)
    os.makedirs(os.path.dirname(p), exist_ok=True)
    tmp = '%s.%d.tmp' % (p, os.getpid())
    with open(tmp, 'w', encoding='utf-8') as f:
        f.write(text)
    os.replace(tmp, p)


def read_kv(name):
    """The key=value lines of a state file as a dict (empty when the file is missing)."""
    values = {}
    for line in (read_text(name) or '').splitlines():
        if '=' in line:
            key, value = line.split('=', 1)
            values[key.strip()] = value.strip()
    return values


def set_kv(name, **changes):
    """Sets keys of a key=value state file, keeping its other lines; a value of None drops a key."""
    lines, seen = [], set()
    for line in (read_text(name) or '').splitlines():
        key = line.split('=', 1)[0].strip() if '=' in line else None
        if key in changes:
            seen.add(key)
            if changes[key] is not None:
                lines.append('%s=%s' % (key, changes[key]))
        else:
            lines.append(line)
    lines += ['%s=%s' % (k, v) for k, v in changes.items() if k not in seen and v is not None]
    write_text(name, '\n'.join(lines) + '\n')


def devices(present_only=True):
    """The device list: one dict a line of the file "devices", in order; a device whose modem is
    off (off=1) or rebooting (down_until in the future) is left out unless present_only is False."""
    result = []
    for number, line in enumerate((read_text('devices') or '').splitlines()):
        if not line.strip() or line.lstrip().startswith('#'):
            continue
        dev = dict(f.split('=', 1) for f in line.strip().split('|') if '=' in f)
        dev.setdefault('desc', dev.get('name', ''))
        dev.setdefault('status', 'OK')
        dev.setdefault('id', '%s\\STUB\\%d' % (dev.get('class', 'UNKNOWN').upper(), number))
        if present_only and modem_down(dev.get('modem')):
            continue
        result.append(dev)
    return result


def modem_down(modem):
    if not modem:
        return False
    state = read_kv('modems/' + modem)
    if state.get('off') == '1':
        return True
    until = state.get('down_until')
    try:
        return until is not None and float(until) > time.time()
    except ValueError:
        return False


def service(name):
    """A service record (services/<name>) as a dict; empty when the service is not installed."""
    return read_kv('services/' + name)
