// Loads src/web/index.html in jsdom, as MainWindow serves it, with a NativeBridge and a proxy of the test's own.
const test = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const path = require("node:path");
const { JSDOM } = require("jsdom");

const html = fs.readFileSync(path.join(__dirname, "..", "src", "web", "index.html"), "utf8");
const live = { type: "live", items: [{ num: 7, title: "News", sub: "24h", url: "http://tv/7" }, { title: "Sport", url: "http://tv/8" }] };
const vod = { type: "vod", items: [{ title: "Ep 1", url: "http://vod/1" }, { title: "Ep 2", url: "http://vod/2" }] };

function page(answers) {
  const calls = { fetched: [], played: [], exits: 0 };
  const dom = new JSDOM(html, {
    url: "http://appassets.local/index.html",
    runScripts: "dangerously",
    beforeParse(window) {
      window.NativeBridge = {
        deviceId: () => "02:AB:CD:EF:01:23",
        deviceInfo: () => JSON.stringify({ model: "PC - Acme X1", os: "Windows 11 (build 22631)" }),
        play: json => calls.played.push(JSON.parse(json)),
        exit: () => calls.exits++,
      };
      window.fetch = async url => {
        calls.fetched.push(url);
        const a = answers[decodeURIComponent(url.slice("/proxy?u=".length))];
        return a ? { ok: true, json: async () => a } : { ok: false, status: 502, json: async () => ({}) };
      };
    },
  });
  const doc = dom.window.document;
  return {
    window: dom.window, doc, calls,
    async load(url) {
      doc.getElementById("url").value = url;
      doc.getElementById("loadBtn").click();
      await new Promise(r => setImmediate(r));
    },
    items: () => [...doc.querySelectorAll("#list button")],
    msg: () => doc.getElementById("msg").textContent,
  };
}

test("shows the device id, model and os", () => {
  const text = page({}).doc.getElementById("device").textContent;
  assert.match(text, /02:AB:CD:EF:01:23.*PC - Acme X1.*Windows 11 \(build 22631\)/);
});

test("loads a playlist through the proxy, lists it and plays the chosen item", async () => {
  const p = page({ "http://lists/live.json?a=1&b=2": live });
  await p.load("http://lists/live.json?a=1&b=2");
  assert.deepStrictEqual(p.calls.fetched, ["/proxy?u=http%3A%2F%2Flists%2Flive.json%3Fa%3D1%26b%3D2"]);
  assert.deepStrictEqual(p.items().map(b => b.textContent), ["7   News24h", "2   Sport"]);
  p.items()[1].click();
  assert.deepStrictEqual(p.calls.played, [{ type: "live", lang: "en", index: 1, startMs: 0, items: live.items }]);
});

test("resumes a vod item where it closed, and starts over once it completed", async () => {
  const p = page({ "http://lists/vod.json": vod });
  await p.load("http://lists/vod.json");
  const closed = (index, positionMs, completed) => p.window.__onNativePlayerEvent(JSON.stringify(
    { event: "closed", positionMs, durationMs: 3600000, index, completed }));
  closed(1, 42000, false);
  p.items()[1].click();
  p.items()[0].click();
  closed(1, 3599000, true);
  p.items()[1].click();
  assert.deepStrictEqual(p.calls.played.map(x => [x.index, x.startMs]), [[1, 42000], [0, 0], [1, 0]]);
});

test("the exit button calls NativeBridge.exit", () => {
  const p = page({});
  p.doc.getElementById("exit").click();
  assert.strictEqual(p.calls.exits, 1);
});

test("an empty field or a failed answer shows a message and no list", async () => {
  const p = page({});
  await p.load("  ");
  assert.strictEqual(p.msg(), "Enter a playlist URL.");
  assert.strictEqual(p.calls.fetched.length, 0);
  await p.load("http://lists/missing.json");
  assert.strictEqual(p.msg(), "The playlist couldn't be loaded.");
  assert.strictEqual(p.items().length, 0);
});
