#!/usr/bin/env python3
# Stand-in for the cloud side that the client talks to: the management API (device lookup/create,
# roaming profile), policy sync, beacon upload, upgrade manifest + installer download and the IP
# lists, over HTTPS and plain HTTP on loopback; and the cloud resolver on UDP/TCP 53 and 443 (--dns-host, see
# class Resolver). Python 3 stdlib only. Certificates: make-cert.sh beside this file.
#
# Given: --policy-dir DIR  <orgid>.json = the policy (SyncResponseData JSON) served as is to org <orgid>;
#                          <orgid>.iplist = that org's IP list, one "<cidr> <flags>" line each
#                          (flags: b = black, g = grey, gc = grey + curated; '#' starts a comment).
#                          No .iplist file = empty lists.
#        --files DIR       served by URL path (installers, optional manifest.json files).
#        --data DIR        written: devices.json (the devices it created; a run may seed it),
#                          sync/<org>/<DEVICEID>/<utc>.json (each sync body as received),
#                          beacon/<org>/<DEVICEID>/<type>/<uploaded file name> (each uploaded log).
# devices.json: {"<DEVICEID>": {"orgId","deviceKey","fingerprint","userId","label","platform",
#   "originTypeName","tags","originId","profileHostname","created","profile":{...}}}.
#
# Routes (any host name; api-key is ignored):
#  GET  /v3/organizations/{org}/roamingdevices/lookup?deviceKey=&userId=&fingerprint=&platform=
#       200 {"deviceId","originId","profileHostname"} for a device of {org} with that fingerprint
#       whose device key - or device id (verification) - is deviceKey; else 404 error JSON.
#  POST /v3/organizations/{org}/roamingdevices       body: the hand-built JSON (read leniently)
#       201 {"deviceId","originId","profileHostname"}: new id = 16 upper-hex; 409 when {org} already
#       has a device with that deviceKey + fingerprint; 400 without deviceKey or on org mismatch.
#  POST /v3/organizations/{org}/roamingprofiles/     body {"deviceKey","platform","userId",
#       "fingerprint","deviceId","originTypeName"}: 200 {"secret","vpnHostname","creationTime"}
#       (fresh random secret; creationTime = unix seconds); 404 for a device it doesn't know.
#  POST /v3/organizations/{org}/roamingdevices/{deviceId}/sync
#       body recorded; 200 = <policy-dir>/{org}.json; 404 unknown device / no policy file. A device
#       may also sync to the org named by its own org's policy "orgInfo":{"organizationId":..}
#       (org migration: the client syncs to the target org with its old device id).
#  HEAD/POST at the path of any policy's beaconConfig.apiUrl: HEAD 200; POST multipart/form-data
#       parts file (filename=...), orgid, deviceid, type (service|probe), "\n" or "\r\n" lines;
#       200 stored, 400 bad form, 404 device not known in orgid.
#  GET  any other path: the file under --files; a missing .../manifest.json is made from the
#       highest RoamingClient_WIN_x.y.z.msi in that folder:
#       {"nextVersion":"x.y.z","downloadFilename":"RoamingClient_WIN_x.y.z.msi","downloadSHA1":"<hex>"}
#  HEAD|GET /v1/{deviceId}/ip-tunnel-black|ip-tunnel-grey|ip-tunnel-curated   (deviceId any case)
#       "v 1\n" + md5hex(rest) + "\n" + rest, rest = one value + "\n" per entry of the device's org
#       (black: flags with b; grey: g without b; curated: g and c without b); ETag "<md5hex>".
#  HEAD|GET /v2/{deviceId}/{bundleId}/ip-tunnel-v2
#       "v 2\n" + sha1hex(rest) + "\n" + rest, rest = "<cidr> <flags>\n" per entry; ETag "<sha1hex>",
#       X-Pririren-Serverid, Last-Modified.
#  HEAD|GET /v3/{orgId}/{deviceId}/{bundleId}/ip-tunnel-v2   (V3, chosen here: V2 path with the org)
#       same body and headers as V2 but for {orgId}; device must be known. Conditional GET: 304 (no
#       body, with ETag) when the request's ETag or If-None-Match header holds the current checksum,
#       or - with neither - when If-Modified-Since >= the .iplist file's time. Body gzip'ed when the
#       request has Accept-Encoding: gzip (Content-Encoding: gzip). (V1/V2 honour the same headers.)
#  HEAD|GET /serverid   (chosen here) 200 text/plain "<server id>\n" and header X-Pririren-Serverid
#       with the same value (this machine's host name).
# Error JSON (all 4xx/5xx): {"code":<status>,"error":"<reason phrase>","codeText":"<detail>"}.
# bundleId is not checked. Policy files are served byte for byte (checked to be JSON).
# vpnHostname/profileHostname: the host name the request was sent to.
#
# JSON names for the C# data classes ([DataMember(Name=...)]), C# member -> JSON key:
#  RoamingDeviceLookupResponseData, RoamingDeviceCreateResponseData: DeviceId deviceId,
#    OriginId originId, ProfileHostname profileHostname, Code code, Error error, CodeText codeText
#  RoamingDeviceProfileResponseData: Secret secret, VpnHostname vpnHostname, CreationTime creationTime
#  BeaconConfig (policy "beaconConfig"): APIUrl apiUrl, SendLogs sendLogs, WriteLogs writeLogs,
#    SendLogsInterval sendLogsInterval (seconds)
#  OrgInfoData (policy "orgInfo"): OrganizationId organizationId (the only one read here)
import argparse, gzip, hashlib, json, os, re, secrets, socket, socketserver, ssl, sys, threading, time
from datetime import datetime, timezone
from email.utils import formatdate, parsedate_to_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

INSTALLER = re.compile(r'RoamingClient_WIN_(\d+)\.(\d+)\.(\d+)\.msi', re.I)


def log(line):
    sys.stderr.write('%s %s\n' % (datetime.now(timezone.utc).strftime('%Y-%m-%dT%H:%M:%S.%fZ'), line))
    sys.stderr.flush()


def stamp():
    return datetime.now(timezone.utc).strftime('%Y%m%dT%H%M%S.%fZ')


def safe(name):
    return re.sub(r'[^\w.:@+-]', '_', name).lstrip('.') or '_'


def loose_json(raw):
    """The client builds some bodies by hand (unquoted numbers, unescaped strings)."""
    text = raw.decode('utf-8', 'replace')
    try:
        v = json.loads(text)
        if isinstance(v, dict):
            return v
    except ValueError:
        pass
    out = dict(re.findall(r'"(\w+)"\s*:\s*"([^"]*)"', text))
    out.update(re.findall(r'"(\w+)"\s*:\s*(-?\d+)', text))
    return out


def multipart(body, boundary):
    """Returns {name: (filename, bytes)}; lines may end in \\n (Mono on Linux) or \\r\\n."""
    parts = {}
    for chunk in re.split(rb'(?:\r?\n)?--' + re.escape(boundary.encode()), body)[1:]:
        if chunk.startswith(b'--'):
            break
        head, content = (re.split(rb'\r?\n\r?\n', re.sub(rb'^\r?\n', b'', chunk), 1) + [b''])[:2]
        name = re.search(rb'name="([^"]*)"', head)
        fname = re.search(rb'filename="([^"]*)"', head)
        if name:
            parts[name.group(1).decode()] = (fname.group(1).decode() if fname else None, content)
    return parts


class Cloud:
    """What every listener shares (the DNS part too): the devices it created, policies, files."""

    def __init__(self, data, policy_dir, files):
        self.data, self.policy_dir, self.files = data, policy_dir, files
        self.server_id = socket.gethostname()
        self.lock = threading.Lock()
        os.makedirs(data, exist_ok=True)
        self.devices_path = os.path.join(data, 'devices.json')
        self.devices = {}
        if os.path.exists(self.devices_path):
            with open(self.devices_path) as f:
                self.devices = {k.upper(): v for k, v in json.load(f).items()}

    def save(self):  # caller holds self.lock
        with open(self.devices_path + '.tmp', 'w') as f:
            json.dump(self.devices, f, indent=1)
        os.replace(self.devices_path + '.tmp', self.devices_path)

    def device(self, device_id, org=None):
        d = self.devices.get((device_id or '').upper())
        return d if d and (org is None or d['orgId'] == str(org)) else None

    def find(self, org, key, fingerprint):
        for did, d in self.devices.items():
            if d['orgId'] == org and d.get('fingerprint') == fingerprint and (key == d['deviceKey'] or key.upper() == did):
                return did, d
        return None, None

    def policy(self, org):
        path = os.path.join(self.policy_dir or '', org + '.json')
        if not self.policy_dir or not os.path.isfile(path):
            return None
        with open(path, 'rb') as f:
            raw = f.read()
        json.loads(raw.decode('utf-8-sig'))  # a bad file gives a 500, not a broken policy
        return raw

    def migration_target(self, org):
        """A device of an org whose policy has orgInfo.organizationId may sync to that org (migration)."""
        policy = json.loads((self.policy(org) or b'{}').decode('utf-8-sig'))
        return str((policy.get('orgInfo') or {}).get('organizationId') or '') or None

    def beacon_paths(self):
        paths = set()
        for name in os.listdir(self.policy_dir) if self.policy_dir else []:
            if name.endswith('.json'):
                try:
                    with open(os.path.join(self.policy_dir, name), 'rb') as f:
                        url = (json.loads(f.read().decode('utf-8-sig')).get('beaconConfig') or {}).get('apiUrl')
                    if url:
                        paths.add(urlsplit(url).path or '/')
                except (ValueError, AttributeError, OSError):
                    pass
        return paths

    def ip_entries(self, org):
        """[(value, flags)] of <policy-dir>/<org>.iplist and the file's mtime (0 when absent)."""
        path = os.path.join(self.policy_dir or '', org + '.iplist')
        if not self.policy_dir or not os.path.isfile(path):
            return [], 0
        with open(path) as f:
            rows = [line.split('#')[0].split() for line in f]
        return [(r[0], r[1]) for r in rows if len(r) >= 2], os.path.getmtime(path)


def v1_pick(kind, flags):
    if 'b' in flags:
        return kind == 'black'
    return 'g' in flags and (kind == 'grey' or (kind == 'curated' and 'c' in flags))


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    server_version = 'cloud-standin'
    timeout = 30

    def _dispatch(self):
        self.cloud = self.server.cloud
        n = int(self.headers.get('Content-Length') or 0)
        self.body = self.rfile.read(n) if n else b''
        url = urlsplit(self.path)
        self.query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        path, self.note = url.path, ''
        try:
            for methods, rx, fn in ROUTES:
                m = re.fullmatch(rx, path)
                if m:
                    reply = fn(self, *m.groups()) if self.command in methods else self.error(405, 'method not allowed')
                    break
            else:
                if self.command in ('HEAD', 'POST') and path in self.cloud.beacon_paths():
                    reply = self.beacon()
                elif self.command in ('GET', 'HEAD'):
                    reply = self.static(path)
                else:
                    reply = self.error(404, 'no such route')
        except Exception as e:  # a broken input file must not kill the listener
            reply = self.error(500, '%s: %s' % (type(e).__name__, e))
        self.reply(*reply)

    do_GET = do_HEAD = do_POST = do_PUT = do_DELETE = _dispatch

    def reply(self, status, body=b'', ctype='application/json; charset=utf-8', headers=None):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        elif isinstance(body, str):
            body = body.encode()
        headers = dict(headers or {})
        if status != 304 and self.command == 'GET' and body and 'gzip' in self.headers.get('Accept-Encoding', ''):
            body, headers['Content-Encoding'] = gzip.compress(body), 'gzip'
        self.send_response(status)
        for k, v in headers.items():
            if v is not None:
                self.send_header(k, v)
        if status != 304:
            self.send_header('Content-Type', ctype)
            self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if self.command != 'HEAD' and status != 304:
            self.wfile.write(body)
        log('%s %s %s "%s" %d %d%s' % (self.client_address[0], self.server.scheme, self.headers.get('Host', '-'),
                                       self.requestline, status, len(body), (' ' + self.note) if self.note else ''))

    def log_request(self, code='-', size='-'):
        pass  # reply() logs one line per request

    def log_message(self, fmt, *args):
        log('%s %s %s' % (self.client_address[0], self.server.scheme, fmt % args))

    def error(self, status, text):
        self.note = text
        return status, {'code': status, 'error': self.responses.get(status, ('',))[0], 'codeText': text}

    def host(self):
        return re.sub(r':\d+$', '', self.headers.get('Host', 'localhost')).strip('[]')

    # ---- management API -------------------------------------------------------------------
    def lookup(self, org):
        q = self.query
        with self.cloud.lock:
            did, d = self.cloud.find(org, q.get('deviceKey', ''), q.get('fingerprint'))
        if not d:
            return self.error(404, 'no device %r in organization %s' % (q.get('deviceKey'), org))
        self.note = did
        return 200, {'deviceId': did, 'originId': d['originId'], 'profileHostname': d['profileHostname']}

    def create(self, org):
        b = loose_json(self.body)
        key, fp = str(b.get('deviceKey') or ''), b.get('fingerprint')
        if not key:
            return self.error(400, 'deviceKey missing')
        if 'organizationId' in b and str(b['organizationId']) != org:
            return self.error(400, 'organizationId %s does not match the URL' % b['organizationId'])
        with self.cloud.lock:
            if self.cloud.find(org, key, fp)[1]:
                return self.error(409, 'device %r already exists in organization %s' % (key, org))
            did = secrets.token_hex(8).upper()
            while did in self.cloud.devices or did.strip('0') == '':
                did = secrets.token_hex(8).upper()
            origin = str(max([int(d['originId']) for d in self.cloud.devices.values()] + [100000000]) + 1)
            self.cloud.devices[did] = {
                'orgId': org, 'deviceKey': key, 'fingerprint': fp, 'userId': str(b.get('userId', '')),
                'label': b.get('label'), 'platform': b.get('platform'), 'originTypeName': b.get('originTypeName'),
                'tags': b.get('tags'), 'originId': origin, 'profileHostname': self.host(),
                'created': stamp()}
            self.cloud.save()
        self.note = 'created ' + did
        return 201, {'deviceId': did, 'originId': origin, 'profileHostname': self.host()}

    def profile(self, org):
        did = str(loose_json(self.body).get('deviceId') or '').upper()
        with self.cloud.lock:
            d = self.cloud.device(did, org)
            if not d:
                return self.error(404, 'no device %r in organization %s' % (did, org))
            d['profile'] = prof = {'secret': secrets.token_urlsafe(18), 'vpnHostname': self.host(),
                                   'creationTime': int(time.time())}
            self.cloud.save()
        self.note = 'profile for ' + did
        return 200, prof

    # ---- policy sync ----------------------------------------------------------------------
    def sync(self, org, did):
        folder = os.path.join(self.cloud.data, 'sync', org, did.upper())
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, stamp() + '.json'), 'wb') as f:
            f.write(self.body)
        d = self.cloud.device(did)
        if not d or org not in (d['orgId'], self.cloud.migration_target(d['orgId'])):
            return self.error(404, 'no device %s in organization %s' % (did, org))
        policy = self.cloud.policy(org)
        if policy is None:
            return self.error(404, 'no policy for organization %s' % org)
        return 200, policy

    # ---- beacon ---------------------------------------------------------------------------
    def beacon(self):
        if self.command == 'HEAD':
            return 200, b''
        m = re.search(r'boundary=("?)([^";]+)\1', self.headers.get('Content-Type', ''))
        parts = multipart(self.body, m.group(2)) if m else {}
        fields = {k: v[1].decode('utf-8', 'replace').strip() for k, v in parts.items() if k != 'file'}
        kind, org, did = fields.get('type'), fields.get('orgid', ''), fields.get('deviceid', '')
        if 'file' not in parts or kind not in ('service', 'probe') or not org or not did:
            return self.error(400, 'need parts file, orgid, deviceid, type=service|probe')
        if not self.cloud.device(did, org):
            return self.error(404, 'no device %s in organization %s' % (did, org))
        folder = os.path.join(self.cloud.data, 'beacon', safe(org), did.upper(), kind)
        os.makedirs(folder, exist_ok=True)
        name = safe(os.path.basename((parts['file'][0] or '').replace('\\', '/')) or stamp() + '.log')
        path, i = os.path.join(folder, name), 1
        while os.path.exists(path):
            path, i = os.path.join(folder, '%s.%d' % (name, i)), i + 1
        with open(path, 'wb') as f:
            f.write(parts['file'][1])
        self.note = 'stored ' + path
        return 200, b''

    # ---- upgrade files --------------------------------------------------------------------
    def static(self, path):
        if not self.cloud.files:
            return self.error(404, 'no --files folder')
        root = os.path.realpath(self.cloud.files)
        full = os.path.realpath(os.path.join(root, unquote(path).lstrip('/')))
        if full != root and not full.startswith(root + os.sep):
            return self.error(404, 'outside --files')
        if os.path.isfile(full):
            with open(full, 'rb') as f:
                return 200, f.read(), 'application/json' if full.endswith('.json') else 'application/octet-stream'
        if os.path.basename(full) == 'manifest.json' and os.path.isdir(os.path.dirname(full)):
            found = [(tuple(map(int, m.groups())), n) for n in os.listdir(os.path.dirname(full))
                     for m in [INSTALLER.fullmatch(n)] if m]
            if found:
                version, name = max(found)
                with open(os.path.join(os.path.dirname(full), name), 'rb') as f:
                    sha1 = hashlib.sha1(f.read()).hexdigest()
                self.note = 'manifest for ' + name
                return 200, {'nextVersion': '.'.join(map(str, version)), 'downloadFilename': name, 'downloadSHA1': sha1}
        return self.error(404, 'no such file')

    # ---- IP lists -------------------------------------------------------------------------
    def list_reply(self, body, checksum, mtime, server_id=False):
        headers = {'ETag': '"%s"' % checksum, 'Last-Modified': formatdate(mtime, usegmt=True) if mtime else None,
                   'X-Pririren-Serverid': self.cloud.server_id if server_id else None}
        tags = self.headers.get('ETag') or self.headers.get('If-None-Match')
        since = self.headers.get('If-Modified-Since')
        if self.command == 'GET' and tags:
            if tags.strip() == '*' or checksum in re.findall(r'[0-9a-f]+', tags.lower()):
                return 304, b'', None, headers
        elif self.command == 'GET' and since and mtime:
            try:
                if int(mtime) <= parsedate_to_datetime(since).timestamp():
                    return 304, b'', None, headers
            except (TypeError, ValueError):
                pass
        return 200, body, 'text/plain; charset=utf-8', headers

    def list_v1(self, did, kind):
        d = self.cloud.device(did)
        if not d:
            return self.error(404, 'unknown device ' + did)
        entries, mtime = self.cloud.ip_entries(d['orgId'])
        rest = ''.join(v + '\n' for v, flags in entries if v1_pick(kind, flags))
        md5 = hashlib.md5(rest.encode()).hexdigest()
        return self.list_reply('v 1\n%s\n%s' % (md5, rest), md5, mtime)

    def list_v2(self, did, bundle, org=None):
        d = self.cloud.device(did)
        if not d:
            return self.error(404, 'unknown device ' + did)
        entries, mtime = self.cloud.ip_entries(org or d['orgId'])
        rest = ''.join('%s %s\n' % e for e in entries)
        sha1 = hashlib.sha1(rest.encode()).hexdigest()
        return self.list_reply('v 2\n%s\n%s' % (sha1, rest), sha1, mtime, True)

    def list_v3(self, org, did, bundle):
        return self.list_v2(did, bundle, org)

    def server_id(self):
        return 200, self.cloud.server_id + '\n', 'text/plain', {'X-Pririren-Serverid': self.cloud.server_id}


ORG, DEV = r'(\d+)', r'([0-9A-Za-z]+)'
ROUTES = [
    (('GET',), r'/v3/organizations/%s/roamingdevices/lookup' % ORG, Handler.lookup),
    (('POST',), r'/v3/organizations/%s/roamingdevices' % ORG, Handler.create),
    (('POST',), r'/v3/organizations/%s/roamingprofiles/?' % ORG, Handler.profile),
    (('POST',), r'/v3/organizations/%s/roamingdevices/%s/sync' % (ORG, DEV), Handler.sync),
    (('GET', 'HEAD'), r'/v1/%s/ip-tunnel-(black|grey|curated)' % DEV, Handler.list_v1),
    (('GET', 'HEAD'), r'/v2/%s/([^/]+)/ip-tunnel-v2' % DEV, Handler.list_v2),
    (('GET', 'HEAD'), r'/v3/%s/%s/([^/]+)/ip-tunnel-v2' % (ORG, DEV), Handler.list_v3),
    (('GET', 'HEAD'), r'/serverid', Handler.server_id),
]


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, host, port, cloud, ctx):
        self.address_family = socket.AF_INET6 if ':' in host else socket.AF_INET
        self.cloud, self.ctx, self.scheme = cloud, ctx, 'https' if ctx else 'http'
        super().__init__((host, port), Handler)

    def get_request(self):
        sock, addr = super().get_request()
        if self.ctx:  # the handshake then runs in the request's own thread
            sock = self.ctx.wrap_socket(sock, server_side=True, do_handshake_on_connect=False)
        return sock, addr

    def handle_error(self, request, client_address):
        log('%s %s connection error: %s' % (client_address[0], self.scheme, sys.exc_info()[1]))


T_A, T_TXT, T_AAAA, T_OPT = 1, 16, 28, 41


def dns_name(msg, off):
    """(name, offset just past it) of the possibly compressed name at off."""
    labels, end = [], None
    for _ in range(64):
        n = msg[off]
        if n & 0xC0 == 0xC0:
            end = end or off + 2
            off = (n & 0x3F) << 8 | msg[off + 1]
        elif n == 0:
            return '.'.join(labels), end or off + 1
        else:
            labels.append(msg[off + 1:off + 1 + n].decode('ascii', 'replace'))
            off += 1 + n
    raise ValueError('name pointer loop')


class Resolver:
    """The cloud resolver. A TXT query for debug.<zone> or a name under it is answered in the layout
    Core/src/DnsProbe.cs defines: one TXT record per "key=value" - server (this server's id),
    egress (the query's source address), orgid/originid/bundleid (of the device named by the query's
    EDNS0 option 4, from devices.json and its org's policy; "", "0", "" when unknown), deviceid (that
    option's 8-byte id as upper hex, only when present), va (1 with --dns-va: answering as an on-site
    virtual appliance, else 0). A/AAAA: the addresses of --dns-hosts (hosts-file lines "<ip> <name>..."),
    else for names in <zone> this resolver's own address of that family (none: no data). Any other
    name in <zone> gets no data; any name outside it NXDOMAIN."""

    def __init__(self, cloud, host, zone, hosts_file, va):
        self.cloud, self.host, self.zone, self.va = cloud, host, zone.lower().strip('.'), va
        self.hosts = {}
        with open(hosts_file) if hosts_file else open(os.devnull) as f:
            for line in f:
                words = line.split('#')[0].split()
                for name in words[1:]:
                    self.hosts.setdefault(name.lower().rstrip('.'), []).append(words[0])

    def answer(self, q, client):
        """The response to query q from client, or None for what isn't a query."""
        try:
            if len(q) < 12 or q[2] & 0xF8 or int.from_bytes(q[4:6], 'big') != 1:
                return None
            name, off = dns_name(q, 12)
            qtype, qend = int.from_bytes(q[off:off + 2], 'big'), off + 4
            device = self.device_id(q, qend)
        except (IndexError, ValueError):
            return None
        lname, debug, records, rcode = name.lower().rstrip('.'), 'debug.' + self.zone, [], 0
        known = lname in self.hosts or lname == self.zone or lname.endswith('.' + self.zone)
        if qtype == T_TXT and (lname == debug or lname.endswith('.' + debug)):
            records = [(T_TXT, bytes([len(t)]) + t) for t in (i.encode()[:255] for i in self.debug_items(client, device))]
        elif qtype in (T_A, T_AAAA) and known:
            family = socket.AF_INET6 if qtype == T_AAAA else socket.AF_INET
            addresses = self.hosts.get(lname, [self.host])
            records = [(qtype, socket.inet_pton(family, a)) for a in addresses if (':' in a) == (qtype == T_AAAA)]
        elif not known:
            rcode = 3
        log('dns %s %s type %d device %s -> rcode %d, %d answers' % (client, name, qtype, device or '-', rcode, len(records)))
        head = q[:2] + bytes([0x84 | (q[2] & 0x01), 0x80 | rcode]) + b'\x00\x01' + len(records).to_bytes(2, 'big') + bytes(4)
        return head + q[12:qend] + b''.join(b'\xc0\x0c' + t.to_bytes(2, 'big') + b'\x00\x01\x00\x00\x00\x3c'
                                              + len(d).to_bytes(2, 'big') + d for t, d in records)

    def device_id(self, q, off):
        """The id of the EDNS0 option 4 (15 bytes: 7 fixed, then the 8-byte id) in q, as hex, or ''."""
        for _ in range(sum(int.from_bytes(q[i:i + 2], 'big') for i in (6, 8, 10))):
            off = dns_name(q, off)[1]
            rtype, size = int.from_bytes(q[off:off + 2], 'big'), int.from_bytes(q[off + 8:off + 10], 'big')
            data, off = q[off + 10:off + 10 + size], off + 10 + size
            while rtype == T_OPT and len(data) >= 4:
                code, n = int.from_bytes(data[:2], 'big'), int.from_bytes(data[2:4], 'big')
                if code == 4 and n == 15:
                    return data[11:19].hex().upper()
                data = data[4 + n:]
        return ''

    def debug_items(self, client, device):
        with self.cloud.lock:
            d = self.cloud.device(device) if device else None
        org, origin, bundle = (d['orgId'], str(d.get('originId') or '0'), '') if d else ('', '0', '')
        if org:
            bundle = str(json.loads((self.cloud.policy(org) or b'{}').decode('utf-8-sig')).get('bundleId') or '')
        items = ['server=' + self.cloud.server_id, 'egress=' + client, 'orgid=' + org, 'originid=' + origin, 'bundleid=' + bundle]
        return items + (['deviceid=' + device] if device else []) + ['va=%d' % self.va]


class DnsUdpHandler(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        reply = self.server.resolver.answer(data, self.client_address[0])
        if reply:
            sock.sendto(reply, self.client_address)


class DnsTcpHandler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            size = self.rfile.read(2)
            reply = self.server.resolver.answer(self.rfile.read(int.from_bytes(size, 'big')), self.client_address[0]) if len(size) == 2 else None
            if not reply:
                return
            self.wfile.write(len(reply).to_bytes(2, 'big') + reply)


def dns_servers(host, resolver):
    """The resolver's UDP and TCP servers on host, ports 53 and 443 alike (the port the code sends its
    encrypted queries to gets the same plain answers: no DNSCrypt here)."""
    servers = []
    for port in (53, 443):
        for base, handler, scheme in ((socketserver.ThreadingUDPServer, DnsUdpHandler, 'dns+udp'),
                                      (socketserver.ThreadingTCPServer, DnsTcpHandler, 'dns+tcp')):
            server_class = type('Dns', (base,), {'address_family': socket.AF_INET6 if ':' in host else socket.AF_INET,
                                                 'daemon_threads': True, 'allow_reuse_address': True})
            server = server_class((host, port), handler)
            server.resolver, server.scheme = resolver, scheme
            servers.append(server)
    return servers


def main():
    ap = argparse.ArgumentParser(description='Cloud stand-in (loopback only).')
    ap.add_argument('--host', default='127.0.0.1', help='address to listen on (loopback or a run-made namespace)')
    ap.add_argument('--https-port', type=int, default=443, help='0 = no HTTPS listener')
    ap.add_argument('--http-port', type=int, default=80, help='0 = no HTTP listener')
    ap.add_argument('--cert', help='server certificate PEM (make-cert.sh)')
    ap.add_argument('--key', help='server key PEM')
    ap.add_argument('--data', default='cloud-data', help='folder for devices.json, sync bodies, beacon uploads')
    ap.add_argument('--policy-dir', help='folder of <orgid>.json policies and <orgid>.iplist lists')
    ap.add_argument('--files', help='folder served by path (installers, manifests)')
    ap.add_argument('--dns-host', help='address of the cloud resolver (UDP+TCP, ports 53 and 443); none = no resolver')
    ap.add_argument('--dns-zone', default='pririren.com', help='the zone whose names it answers (debug.<zone> probes)')
    ap.add_argument('--dns-hosts', help='hosts-file lines "<ip> <name>..." it answers A/AAAA from')
    ap.add_argument('--dns-va', action='store_true', help='answer the debug probe as an on-site virtual appliance')
    args = ap.parse_args()
    if args.host in ('', '0.0.0.0', '::') or args.dns_host in ('', '0.0.0.0', '::'):
        ap.error('listen on a loopback address, not on all addresses')
    if args.https_port and not (args.cert and args.key):
        ap.error('HTTPS needs --cert and --key (or --https-port 0)')

    cloud = Cloud(args.data, args.policy_dir, args.files)
    servers = []
    if args.http_port:
        servers.append(Server(args.host, args.http_port, cloud, None))
    if args.https_port:
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(args.cert, args.key)
        servers.append(Server(args.host, args.https_port, cloud, ctx))

    if args.dns_host:
        servers += dns_servers(args.dns_host, Resolver(cloud, args.dns_host, args.dns_zone, args.dns_hosts, args.dns_va))

    for s in servers:
        threading.Thread(target=s.serve_forever, daemon=True).start()
        log('listening on %s://%s:%d' % (getattr(s, 'scheme', 'udp/tcp'), s.server_address[0], s.server_address[1]))
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
