#!/usr/bin/env python3
# Stand-in for Windows' "netsh mbn" (run by netsh.exe): the Mobile Broadband interfaces are the
# present Net devices of the state folder's "devices" with a modem= (stubs/README.md), their values
# come from modems/<modem>, their profiles are the XML files of mbn/<modem>/profile|dmprofile.
#   show interface(s) | signal | profile(s) | dmprofile(s) | profilestate, add, delete, connect,
#   disconnect
import os
import re
import sys
import uuid
import xml.etree.ElementTree as ET

import stubstate

NS = '{http://www.microsoft.com/networking/WWAN/profile/v4}'
WIDTH = 23


def interfaces():
    """(name, device, modem state) of each present modem adapter; a device's ifname= is its name,
    otherwise the n-th modem adapter of the list is Cellular, Cellular 2, ..."""
    result = []
    nets = [d for d in stubstate.devices(False) if d.get('class', '').lower() == 'net' and d.get('modem')]
    for n, dev in enumerate(nets):
        name = dev.get('ifname') or ('Cellular' if n == 0 else 'Cellular %d' % (n + 1))
        if not stubstate.modem_down(dev['modem']):
            result.append((name, dev, stubstate.read_kv('modems/' + dev['modem'])))
    return result


def lines(*pairs):
    return ''.join('    %-*s: %s\n' % (WIDTH - 4, k, v) for k, v in pairs)


def signal(modem):
    percent = int(modem.get('signal', '0') or 0)
    rssi = percent * 31 // 100
    return '%d%%' % percent, '%d (%d dBm)' % (rssi, -113 + 2 * rssi)


def ready(modem):
    """The SIM of the active slot as the modem stand-in sees it (stubs/README.md, ComPortAccessLib)."""
    slot = modem.get('slot') or '1'
    if not modem.get('sim' + slot):
        return 'SIM not inserted'
    return 'Device locked' if modem.get('pin' + slot) and modem.get('unlocked') != slot else 'Initialized'


def registered(modem):
    """Radio on, SIM ready and a provider: the module is on a network."""
    return modem.get('+CFUN', '1') in ('', '1') and ready(modem) == 'Initialized' and bool(modem.get('provider'))


def profiles(dev, kind):
    folder = stubstate.path('mbn/%s/%s' % (dev['modem'], kind))
    return sorted(f[:-4] for f in os.listdir(folder) if f.endswith('.xml')) if os.path.isdir(folder) else []


def read_profile(dev, kind, name):
    try:
        root = ET.parse(stubstate.path('mbn/%s/%s/%s.xml' % (dev['modem'], kind, name))).getroot()
    except (OSError, ET.ParseError):
        return None
    return {e.tag.replace(NS, ''): (e.text or '') for e in root.iter()}


def fail(message):
    print(message)
    sys.exit(1)


args = sys.argv[1:]
verb = args[0].lower() if args else ''
what = args[1].lower() if len(args) > 1 and '=' not in args[1] else ''
opts = dict((a.split('=', 1)[0].lower(), a.split('=', 1)[1]) for a in args[1:] if '=' in a)
found = [i for i in interfaces() if 'interface' not in opts or i[0].lower() == opts['interface'].lower()]
if 'interface' in opts and not found and not (verb == 'show' and what in ('interface', 'interfaces')):
    fail('The following interface was not found: %s.' % opts['interface'])
kind = what[:-1] if what.endswith('profiles') else what

if verb == 'show' and what in ('interface', 'interfaces'):
    if not found:
        print('There is no Mobile Broadband interface on the system.')
    else:
        print('There %s %d interface%s on the system:\n' % (('is', len(found), '') if len(found) == 1
                                                            else ('are', len(found), 's')))
    for name, dev, modem in found:
        state = 'Connected' if modem.get('state') == 'Connected' and registered(modem) else 'Not connected'
        percent, rssi = signal(modem)
        print(lines(('Name', name), ('Description', dev['name']), ('GUID', '{%s}' % uuid.uuid5(uuid.NAMESPACE_OID, dev['id'])),
                    ('Instance Id', dev['id']),
                    ('Device type', 'Mobile Broadband device is embedded in the system'),
                    ('Cellular class', 'GSM'), ('State', state), ('Ready state', ready(modem)),
                    ('Radio state', 'On' if modem.get('+CFUN', '1') in ('', '1') else 'Off'),
                    ('SIM ICC Id', modem.get('sim' + (modem.get('slot') or '1'), '')),
                    ('Manufacturer', modem.get('manufacturer', dev.get('manufacturer', ''))),
                    ('Model', modem.get('model', '')), ('Firmware Version', modem.get('firmware', '')),
                    ('Provider Name', modem.get('provider', '') if registered(modem) else ''), ('Roaming', 'Not roaming'),
                    ('Signal', percent), ('RSSI / RSCP', rssi)))
elif verb == 'show' and what == 'signal':
    for name, dev, modem in found:
        print(lines(('Name', name), ('Signal', signal(modem)[0]), ('RSSI / RSCP', signal(modem)[1])))
elif verb == 'show' and what in ('profiles', 'dmprofiles'):
    for name, dev, modem in found:
        names = profiles(dev, kind)
        print('Profiles on interface %s:\n%s\n%s' % (name, '-' * 37, ''.join(
            '    %s\n' % p for p in names) or '    None\n'))
elif verb == 'show' and what in ('profile', 'dmprofile'):
    hits = [(name, read_profile(dev, kind, opts.get('name', ''))) for name, dev, modem in found]
    hits = [(name, p) for name, p in hits if p]
    if not hits:
        fail('Profile "%s" is not found on any interface.' % opts.get('name', ''))
    for name, p in hits:
        print('Profile %s on interface %s:\n%s' % (p.get('Name'), name, '=' * 63))
        print(lines(('Name', p.get('Name', '')), ('Description', p.get('Description', '')),
                    ('SIM ICC Id', p.get('SimIccID', '')), ('Access Point Name', p.get('AccessString', '')),
                    ('IP Type', p.get('IPType', ''))))
elif verb == 'show' and what == 'profilestate':
    name, dev, modem = found[0]
    if not read_profile(dev, 'profile', opts.get('name', '')):
        fail('Profile "%s" is not found on interface %s.' % (opts.get('name', ''), name))
    connected = modem.get('state') == 'Connected' and registered(modem) and modem.get('profile') == opts['name']
    print(lines(('Interface name', name), ('Profile name', opts['name']),
                ('Internet connectivity state', 'Connected' if connected else 'Not connected'),
                ('Service availability state', 'Available')))
elif verb == 'add' and what in ('profile', 'dmprofile'):
    name, dev, modem = found[0]
    source = re.sub('/+', '/', opts.get('name', '').replace('\\', '/'))
    try:
        text = open(source, encoding='utf-8-sig').read()
        profile = ET.fromstring(text).find('.//%sName' % NS).text
    except (OSError, ET.ParseError, AttributeError):
        fail('The profile XML "%s" cannot be read (error 0x80070002).' % opts.get('name', ''))
    if profile in profiles(dev, kind):
        fail('The profile "%s" already exists on interface %s (error 0x800700B7).' % (profile, name))
    stubstate.write_text('mbn/%s/%s/%s.xml' % (dev['modem'], kind, profile), text)
    print('Profile "%s" is added on interface %s.' % (profile, name))
elif verb == 'delete' and what in ('profile', 'dmprofile'):
    name, dev, modem = found[0]
    if opts.get('name', '') not in profiles(dev, kind):
        fail('Profile "%s" is not found on interface %s (error 0x80070490).' % (opts.get('name', ''), name))
    os.remove(stubstate.path('mbn/%s/%s/%s.xml' % (dev['modem'], kind, opts['name'])))
    print('Profile "%s" is deleted from interface %s.' % (opts['name'], name))
elif verb == 'connect' and found:
    name, dev, modem = found[0]
    if not read_profile(dev, 'profile', opts.get('name', '')):
        fail('Connection request failed with error 0x80070490: profile "%s" is not found on interface %s.'
             % (opts.get('name', ''), name))
    if not registered(modem):
        fail('Connection request failed with error 0x8054820A: the interface %s has no network service.' % name)
    stubstate.set_kv('modems/' + dev['modem'], state='Connected', profile=opts['name'])
    print('Connection request is successfully completed.')
elif verb == 'disconnect' and found:
    name, dev, modem = found[0]
    stubstate.set_kv('modems/' + dev['modem'], state='Not connected', profile=None)
    print('Disconnection request is successfully completed.')
else:
    fail('The following command was not found: mbn %s.' % ' '.join(args))
