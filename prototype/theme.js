"use strict";
// Shared by the theme pages: a plain canvas in the theme's colour with one moving shape.
(function () {
  var canvas = document.getElementById("scene"), ctx = canvas.getContext("2d");
  var color = document.body.dataset.color, shape = document.body.dataset.shape;
  var params = { speed: 1, size: 1 }, defaults = { speed: 1, size: 1 };
  var paused = false, icons = [], t = 0, last = performance.now(), frames = 0, fps = 0, fpsAt = last;
  var send = function (msg) { window.chrome.webview.postMessage(msg); };

  function resize() { canvas.width = innerWidth; canvas.height = innerHeight; }
  addEventListener("resize", resize);
  resize();

  function draw(now) {
    if (!paused) t += (now - last) / 1000 * params.speed;
    last = now;
    frames++;
    if (now - fpsAt >= 1000) { fps = frames; frames = 0; fpsAt = now; }
    ctx.fillStyle = color;
    ctx.fillRect(0, 0, canvas.width, canvas.height);
    var r = 40 * params.size, x = canvas.width / 2 + Math.cos(t) * canvas.width / 3, y = canvas.height / 2 + Math.sin(t * 1.3) * canvas.height / 4;
    ctx.fillStyle = "rgba(255,255,255,0.8)";
    ctx.beginPath();
    if (shape === "square") ctx.rect(x - r, y - r, 2 * r, 2 * r); else ctx.arc(x, y, r, 0, Math.PI * 2);
    ctx.fill();
    requestAnimationFrame(draw);
  }
  requestAnimationFrame(draw);

  function thumbnail() {
    var small = document.createElement("canvas");
    small.width = 320; small.height = Math.round(320 * canvas.height / canvas.width) || 180;
    small.getContext("2d").drawImage(canvas, 0, 0, small.width, small.height);
    return small.toDataURL("image/png");
  }

  function record() {
    if (!window.MediaRecorder || !canvas.captureStream) { send({ t: "recording", error: "MediaRecorder unavailable" }); return; }
    var poster = thumbnail(), chunks = [], started = performance.now(), seconds = 3;
    var recorder = new MediaRecorder(canvas.captureStream(30), { mimeType: "video/webm" });
    var progress = setInterval(function () { send({ t: "recProgress", p: Math.min(1, (performance.now() - started) / 1000 / seconds) }); }, 250);
    recorder.ondataavailable = function (e) { if (e.data.size) chunks.push(e.data); };
    recorder.onerror = function (e) { clearInterval(progress); send({ t: "recording", error: String(e.error || "recording failed") }); };
    recorder.onstop = function () {
      clearInterval(progress);
      var reader = new FileReader();
      reader.onload = function () { send({ t: "recording", mime: "video/webm", poster: poster, video: reader.result }); };
      reader.readAsDataURL(new Blob(chunks, { type: "video/webm" }));
    };
    recorder.start();
    setTimeout(function () { recorder.stop(); }, seconds * 1000);
  }

  window.chrome.webview.addEventListener("message", function (e) {
    var m = e.data;
    if (m.t === "settings") Object.keys(m.v || {}).forEach(function (k) { if (k in params && typeof m.v[k] === "number") params[k] = m.v[k]; });
    else if (m.t === "reset") params = Object.assign({}, defaults);
    else if (m.t === "pause") paused = !!m.v;
    else if (m.t === "icons") icons = m.items;
    else if (m.t === "snapshot") {
      try { send({ t: "snapshot", thumb: thumbnail(), png: canvas.toDataURL("image/png") }); }
      catch (err) { send({ t: "snapshot", error: String(err) }); }
    }
    else if (m.t === "record") record();
    else if (m.t === "diagnostics")
      send({ t: "diagnostics", text: location.pathname + " " + canvas.width + "x" + canvas.height + " dpr=" + devicePixelRatio +
        " fps=" + fps + " paused=" + paused + " icons=" + icons.length + " params=" + JSON.stringify(params) });
  });
})();
