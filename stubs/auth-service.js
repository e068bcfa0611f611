// Stand-in for Deskland's authorization service, which can't be had here: a small working
// replacement on 127.0.0.1 (Node.js built-ins only) for every path that AuthClient calls,
// state in memory. One-time codes are written to standard output, which stands for the mail.
// Snapshots are signed ECDSA P-256 with its own key, made on first start and kept beside it
// (auth-service.key, ignored by git). It sells nothing: accounts own no product unless a
// test's own call to /test/grant grants one. Feedback and bug reports are kept in data/.
//   node stubs/auth-service.js [port]          serve (default 8787); with --attached, until stdin closes
//   node stubs/auth-service.js --public-key    print the public key (base64url SPKI) for the build
"use strict";
const crypto = require("crypto");
const fs = require("fs");
const http = require("http");
const path = require("path");

const KEY_ID = "local";
const keyPath = path.join(__dirname, "auth-service.key");
const dataDir = path.join(__dirname, "data");

function loadKey() {
  if (!fs.existsSync(keyPath)) {
    const { privateKey } = crypto.generateKeyPairSync("ec", { namedCurve: "P-256" });
    fs.writeFileSync(keyPath, privateKey.export({ type: "pkcs8", format: "pem" }), { mode: 0o600 });
  }
  return crypto.createPrivateKey(fs.readFileSync(keyPath));
}

const privateKey = loadKey();
const publicKey = crypto.createPublicKey(privateKey).export({ type: "spki", format: "der" }).toString("base64url");
if (process.argv[2] === "--public-key") {
  process.stdout.write(publicKey + "\n");
  process.exit(0);
}

const codes = new Map();     // email -> { code, expires, tries }
const sessions = new Map();  // token -> accountId
const accounts = new Map();  // accountId -> { email, products, lifetime }
const byEmail = new Map();   // email -> accountId
let reports = 0;

const random = (bytes) => crypto.randomBytes(bytes).toString("hex");
const validEmail = (email) => typeof email === "string" && email.length <= 254 && /^[^\s@]+@[^\s@]+\.[^\s@]+$/.test(email);

function snapshot(accountId, deviceId) {
  const account = accounts.get(accountId);
  const now = Date.now();
  const payload = JSON.stringify({
    version: 2, deviceId, accountId,
    issuedAt: new Date(now).toISOString(),
    refreshAfter: new Date(now + Math.min(3600, account.lifetime / 2) * 1000).toISOString(),
    expiresAt: new Date(now + account.lifetime * 1000).toISOString(),
    products: account.products
  });
  const signature = crypto.sign("sha256", Buffer.from(payload), { key: privateKey, dsaEncoding: "ieee-p1363" });
  return { payload, signature: signature.toString("base64url"), algorithm: "ECDSA_P256_SHA256", keyId: KEY_ID };
}

function keep(kind, record) {
  fs.mkdirSync(dataDir, { recursive: true });
  const file = path.join(dataDir, kind + "-" + Date.now() + "-" + (++reports) + ".json");
  fs.writeFileSync(file, JSON.stringify(record, null, 2));
  console.log(kind + " " + file);
}

class Failure extends Error {
  constructor(status, code) { super(code); this.status = status; this.code = code; }
}

function account(req) {
  const match = /^Bearer (\S+)$/.exec(req.headers.authorization || "");
  const id = match && sessions.get(match[1]);
  if (!id) throw new Failure(401, "session_expired");
  return { id, token: match[1] };
}

function device(req) {
  const id = req.headers["x-deskland-device-id"];
  if (!/^[0-9a-f]{64}$/.test(id || "")) throw new Failure(400, "device_required");
  return id;
}

const routes = {
  "GET /v1/website/config": () => ({ turnstileSiteKey: "" }),
  "POST /v1/auth/email/request": (req, body) => {
    const email = String(body.email || "").trim().toLowerCase();
    if (!validEmail(email)) throw new Failure(400, "invalid_email");
    const code = String(crypto.randomInt(0, 1000000)).padStart(6, "0");
    codes.set(email, { code, expires: Date.now() + 10 * 60 * 1000, tries: 0 });
    console.log("code " + email + " " + code);
    return { ok: true };
  },
  "POST /v1/auth/email/verify": (req, body) => {
    const email = String(body.email || "").trim().toLowerCase();
    const pending = codes.get(email);
    if (!pending) throw new Failure(400, "invalid_code");
    if (pending.expires < Date.now()) { codes.delete(email); throw new Failure(400, "code_expired"); }
    if (pending.code !== body.code) {
      if (++pending.tries >= 5) codes.delete(email);
      throw new Failure(400, "invalid_code");
    }
    codes.delete(email);
    let id = byEmail.get(email);
    if (!id) {
      id = "acct_" + random(8);
      byEmail.set(email, id);
      accounts.set(id, { email, products: [], lifetime: 7 * 24 * 3600 });
    }
    const token = random(32);
    sessions.set(token, id);
    return { sessionToken: token, accountId: id };
  },
  "GET /v1/account": (req) => {
    const { id } = account(req);
    return { accountId: id, email: accounts.get(id).email };
  },
  "GET /v1/entitlements": (req) => snapshot(account(req).id, device(req)),
  "POST /v1/microsoft/service-ticket": (req) => { account(req); return { serviceTicket: random(24) }; },
  "POST /v1/microsoft/sync": (req, body) => {
    const { id } = account(req);
    if (typeof body.storeKey !== "string" || !body.storeKey) throw new Failure(400, "invalid_store_key");
    return snapshot(id, device(req));
  },
  "POST /v1/steam/sync": (req, body) => {
    const { id } = account(req);
    if (typeof body.ticket !== "string" || !/^([0-9a-f]{2}){8,2048}$/.test(body.ticket)) throw new Failure(400, "invalid_steam_ticket");
    return snapshot(id, device(req));
  },
  "POST /v1/feedback": (req, body) => {
    const message = String(body.message || "").trim();
    if (message.length < 2 || message.length > 6000) throw new Failure(400, "invalid_feedback");
    keep("feedback", { message, contact: body.contact, theme: body.theme, version: body.version, language: body.language });
    return { ok: true };
  },
  "POST /v1/bug-report": (req, body) => {
    if (typeof body.log !== "string" || !body.log) throw new Failure(400, "invalid_log");
    const screenshot = typeof body.screenshot === "string" && body.screenshot !== "";
    keep("bug-report", {
      log: Buffer.from(body.log, "base64").toString("utf8"), message: body.message, contact: body.contact,
      theme: body.theme, version: body.version, language: body.language, screenshotBytes: screenshot ? Buffer.from(body.screenshot, "base64").length : 0
    });
    return { logAttached: true, reportVersion: 2, screenshotAttached: screenshot };
  },
  "POST /v1/auth/logout": (req) => { sessions.delete(account(req).token); return { ok: true }; },
  "POST /test/grant": (req, body) => {
    const target = accounts.get(byEmail.get(String(body.email || "").toLowerCase()));
    if (!target) throw new Failure(404, "unknown_account");
    if (Array.isArray(body.products)) target.products = body.products.map(String);
    if (typeof body.lifetime === "number") target.lifetime = body.lifetime;
    return { ok: true };
  }
};

const server = http.createServer((req, res) => {
  const chunks = [];
  req.on("data", (chunk) => chunks.push(chunk));
  req.on("end", () => {
    let status = 200, result;
    try {
      const route = routes[req.method + " " + req.url.split("?")[0]];
      if (!route) throw new Failure(404, "not_found");
      const text = Buffer.concat(chunks).toString("utf8");
      let body = {};
      try { body = text ? JSON.parse(text) : {}; } catch (e) { throw new Failure(400, "invalid_json"); }
      result = route(req, body || {});
    } catch (e) {
      status = e instanceof Failure ? e.status : 500;
      result = { error: e instanceof Failure ? e.code : "server_error" };
    }
    res.writeHead(status, { "Content-Type": "application/json" });
    res.end(JSON.stringify(result));
  });
});

if (process.argv.includes("--attached")) process.stdin.on("end", () => process.exit(0)).resume();
const port = Number(process.argv[2] || 8787);
server.listen(port, "127.0.0.1", () => console.log("auth service on http://127.0.0.1:" + port + " key " + KEY_ID + " " + publicKey));
