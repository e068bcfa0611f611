// Stand-in for Deskland's download site (https://downloads.example), which can't be reached
// here: a small working replacement (Node.js built-ins, openssl for its certificates) that
// serves, over HTTPS, /win/latest.json, a manifest it signs (ECDSA P-256, like an entitlement
// snapshot) for the installer file and version it is given, and the installer itself under
// /win/ with Range requests. Its signing key, local CA and certificate are made on first use
// and kept beside it (ignored by git); the README says how this machine trusts the CA and
// points downloads.example here.
//   node stubs/download-site.js --public-key     print the manifest key (base64url SPKI)
//   node stubs/download-site.js --certificates   make the CA and certificate, print the CA file
//   node stubs/download-site.js <installer> <version> [--light <installer>] [--port 443] [--attached]
"use strict";
const crypto = require("crypto");
const fs = require("fs");
const https = require("https");
const path = require("path");
const { execFileSync } = require("child_process");

const KEY_ID = "local";
const HOST = "downloads.example";
const file = (name) => path.join(__dirname, "download-site-" + name);
const args = process.argv.slice(2);
const option = (name) => { const i = args.indexOf(name); return i >= 0 ? args[i + 1] : undefined; };

if (!fs.existsSync(file("sign.key"))) {
  const { privateKey } = crypto.generateKeyPairSync("ec", { namedCurve: "P-256" });
  fs.writeFileSync(file("sign.key"), privateKey.export({ type: "pkcs8", format: "pem" }), { mode: 0o600 });
}
const signKey = crypto.createPrivateKey(fs.readFileSync(file("sign.key")));

function certificates() {
  if (fs.existsSync(file("tls.crt"))) return;
  const openssl = (...a) => execFileSync("openssl", a, { stdio: "ignore" });
  openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=Deskland local CA",
    "-keyout", file("ca.key"), "-out", file("ca.crt"));
  openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + HOST, "-keyout", file("tls.key"), "-out", file("tls.csr"));
  fs.writeFileSync(file("tls.ext"), "subjectAltName=DNS:" + HOST + "\nextendedKeyUsage=serverAuth\n");
  openssl("x509", "-req", "-in", file("tls.csr"), "-CA", file("ca.crt"), "-CAkey", file("ca.key"), "-CAcreateserial",
    "-days", "825", "-extfile", file("tls.ext"), "-out", file("tls.crt"));
}

if (args[0] === "--public-key") {
  process.stdout.write(crypto.createPublicKey(signKey).export({ type: "spki", format: "der" }).toString("base64url") + "\n");
  process.exit(0);
}
certificates();
if (args[0] === "--certificates") {
  process.stdout.write(file("ca.crt") + "\n");
  process.exit(0);
}

function describe(installer) {
  const bytes = fs.readFileSync(installer);
  return { bytes, size: bytes.length, sha256: crypto.createHash("sha256").update(bytes).digest("hex") };
}

const version = args[1];
if (!args[0] || !/^\d+\.\d+\.\d+$/.test(version || "")) {
  console.error("usage: node stubs/download-site.js <installer> <version> [--light <installer>] [--port 443] [--attached]");
  process.exit(2);
}
const files = {};
function offer(name, installer) {
  files["/win/" + name] = describe(installer);
  return { url: "https://" + HOST + "/win/" + name, size: files["/win/" + name].size, sha256: files["/win/" + name].sha256 };
}
const manifest = Object.assign({ version }, offer("Deskland-" + version + "-Setup.exe", args[0]));
if (option("--light")) manifest.update = offer("Deskland-" + version + "-Update.exe", option("--light"));
const payload = JSON.stringify(manifest);
const signed = JSON.stringify({
  payload, algorithm: "ECDSA_P256_SHA256", keyId: KEY_ID,
  signature: crypto.sign("sha256", Buffer.from(payload), { key: signKey, dsaEncoding: "ieee-p1363" }).toString("base64url")
});

const server = https.createServer({ key: fs.readFileSync(file("tls.key")), cert: fs.readFileSync(file("tls.crt")) }, (req, res) => {
  const url = req.url.split("?")[0];
  console.log(req.method + " " + url + (req.headers.range ? " " + req.headers.range : ""));
  if (url === "/win/latest.json") {
    res.writeHead(200, { "Content-Type": "application/json", "Cache-Control": "no-store" });
    return res.end(signed);
  }
  const entry = files[url];
  if (!entry) { res.writeHead(404); return res.end(); }
  const range = /^bytes=(\d+)-$/.exec(req.headers.range || "");
  const start = range ? Number(range[1]) : 0;
  if (start >= entry.size) {
    res.writeHead(416, { "Content-Range": "bytes */" + entry.size });
    return res.end();
  }
  res.writeHead(range ? 206 : 200, Object.assign({ "Content-Type": "application/octet-stream", "Content-Length": entry.size - start },
    range ? { "Content-Range": "bytes " + start + "-" + (entry.size - 1) + "/" + entry.size } : {}));
  res.end(entry.bytes.subarray(start));
});

if (args.includes("--attached")) process.stdin.on("end", () => process.exit(0)).resume();
const port = Number(option("--port") || 443);
server.listen(port, "127.0.0.1", () => console.log("download site on https://" + HOST + ":" + port + " serving " + version));
