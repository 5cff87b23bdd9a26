#!/usr/bin/env python3
# Stand-in for Windows' "netsh wlan show interface(s)" (run by netsh.exe): the wireless interfaces
# are the present Net devices of the state folder's "devices" with wlan= whose ifname= interface
# exists on this machine (stubs/README.md); state, MAC and signal in the layout netsh prints.
import os
import sys

import stubstate


def sysfs(ifname, item):
    try:
        with open('/sys/class/net/%s/%s' % (ifname, item)) as f:
            return f.read().strip()
    except OSError:
        return None


args = [a.lower() for a in sys.argv[1:]]
if args[:2] not in (['show', 'interface'], ['show', 'interfaces']):
    print('The following command was not found: wlan %s.' % ' '.join(sys.argv[1:]))
    sys.exit(1)
wlans = [d for d in stubstate.devices() if d.get('class', '').lower() == 'net' and d.get('wlan')
         and d.get('ifname') and os.path.isdir('/sys/class/net/' + d['ifname'])]
if not wlans:
    print('There is no wireless interface on the system.')
    sys.exit(0)
print('\nThere %s on the system:\n' % ('is 1 interface' if len(wlans) == 1 else 'are %d interfaces' % len(wlans)))
for dev in wlans:
    state = dev.get('state') or ('connected' if sysfs(dev['ifname'], 'operstate') == 'up' else 'disconnected')
    rows = [('Name', dev['ifname']), ('Description', dev['name']), ('Physical address', sysfs(dev['ifname'], 'address')),
            ('Interface type', dev['wlan']), ('State', state)]
    if state == 'connected':
        rows += [('SSID', dev.get('ssid', '')), ('Signal', '%s%%' % dev.get('signal', '0')), ('Profile', dev.get('ssid', ''))]
    print(''.join('    %-23s: %s\n' % row for row in rows))
print('    Hosted network status  : Not available\n')
