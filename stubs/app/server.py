# Stand-in for the clinic's local service, which is not part of this project: a small working
# replacement written from the host's calls (LocalService, MainForm), standard library only.
import fcntl, hmac, json, os, re, sqlite3, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = "1.1.0"
PORT = int(os.environ["DERMAOS_PORT"])
TOKEN = os.environ["DERMAOS_LAUNCH_TOKEN"]

def data_dir():
    try:
        with open("dermaos.config.json", encoding="utf-8-sig") as f:
            d = json.load(f).get("data_dir")
        if isinstance(d, str) and d:
            return d
    except (OSError, ValueError):
        pass
    return os.path.abspath("data")

DATA = data_dir()
for sub in ("", "photos", "backups", "logs"):
    os.makedirs(os.path.join(DATA, sub), exist_ok=True)
# One service per clinic data folder: a second one exits with 3, which the host reads as "in use".
lock = open(os.path.join(DATA, ".service.lock"), "w")
try:
    fcntl.flock(lock, fcntl.LOCK_EX | fcntl.LOCK_NB)
except OSError:
    sys.stderr.write("clinic data folder is in use: " + DATA + "\n")
    sys.exit(3)
db = sqlite3.connect(os.path.join(DATA, "dermaos.db"), check_same_thread=False)
db_lock = threading.Lock()

def version_key(v):
    return tuple(int(n) for n in v.split("."))

def verify(manifest):
    m = json.loads(manifest)
    if not isinstance(m, dict):
        raise ValueError("manifest is not a JSON object")
    v, url, size, sha, signer = (m.get(k) for k in ("version", "url", "size", "sha256", "signer"))
    if not isinstance(v, str) or not re.fullmatch(r"\d+(\.\d+)*", v):
        raise ValueError("version missing or malformed")
    if not isinstance(url, str) or not url.startswith("https://"):
        raise ValueError("url must be https")
    if not isinstance(size, int) or isinstance(size, bool) or size <= 0:
        raise ValueError("size must be a positive integer")
    if not isinstance(sha, str) or not re.fullmatch(r"[0-9a-f]{64}", sha):
        raise ValueError("sha256 must be 64 lowercase hex digits")
    if not isinstance(signer, str):
        raise ValueError("signer must be a string")
    return {"valid": True, "newer": version_key(v) > version_key(VERSION), "version": v,
            "url": url, "size": size, "sha256": sha, "signer": signer}

def backup():
    path = os.path.join(DATA, "backups", "pre-update-" + time.strftime("%Y%m%d-%H%M%S") + ".db")
    out = sqlite3.connect(path)
    try:
        with db_lock:
            db.backup(out)
        check = out.execute("PRAGMA integrity_check").fetchone()[0]
    finally:
        out.close()
    if check != "ok":
        raise RuntimeError("backup integrity check failed: " + check)
    return {"backup": path}

class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, kind="application/json"):
        data = (body if isinstance(body, str) else json.dumps(body)).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def allowed(self):
        if hmac.compare_digest(self.headers.get("X-DermaOS-Launch", ""), TOKEN):
            return True
        self.answer(401, {"error": "launch token required"})
        return False

    def do_GET(self):
        if not self.allowed():
            return
        if self.path == "/":
            self.answer(200, "<!doctype html><html><head><title>TELBEZO DermaOS</title></head>"
                        "<body><h1>TELBEZO DermaOS</h1><p>Clinic data: " + DATA + "</p></body></html>", "text/html")
        elif self.path == "/api/auth/status":
            self.answer(200, {"version": VERSION})
        else:
            self.answer(404, {"error": "not found"})

    def do_POST(self):
        if not self.allowed():
            return
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/api/updates/verify":
            try:
                self.answer(200, verify(json.loads(body)["manifest"]))
            except (ValueError, KeyError, TypeError) as e:
                self.answer(200, {"valid": False, "error": str(e)})
        elif self.path == "/api/system/pre-update-backup":
            try:
                self.answer(200, backup())
            except Exception as e:
                self.answer(500, {"error": str(e)})
        elif self.path == "/api/system/shutdown":
            self.answer(200, {})
            threading.Thread(target=server.shutdown).start()
        else:
            self.answer(404, {"error": "not found"})

    def log_message(self, fmt, *args):
        with open(os.path.join(DATA, "logs", "service.log"), "a", encoding="utf-8") as f:
            f.write(time.strftime("%Y-%m-%dT%H:%M:%S ") + (fmt % args) + "\n")

server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
server.serve_forever()
db.close()
fcntl.flock(lock, fcntl.LOCK_UN)
lock.close()
sys.exit(0)
