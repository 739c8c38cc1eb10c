// The page as the window serves it: the built program's web/index.html, with a stand-in for the
// WebView2 bridge (window.chrome.webview) that records what the page posts, as OnMsg would receive it.
const test = require("node:test");
const assert = require("node:assert");
const path = require("node:path");
const { pathToFileURL } = require("node:url");
const { chromium } = require("playwright-core");

const pageUrl = pathToFileURL(path.join(__dirname, "..", "src", "bin", "Debug", "net10.0-windows", "web", "index.html")).href;
const pngSignature = Buffer.from([0x89, 0x50, 0x4e, 0x47, 0x0d, 0x0a, 0x1a, 0x0a]);

test("the save button posts the note as a PNG in a save message", async () => {
  const browser = await chromium.launch({
    executablePath: "/usr/bin/chromium",
    args: ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--no-first-run"],
  });
  try {
    const page = await browser.newPage();
    await page.addInitScript(() => {
      window.posted = [];
      window.chrome = window.chrome || {};
      window.chrome.webview = { postMessage: (m) => window.posted.push(m) };
    });
    await page.goto(pageUrl);

    const save = async (note) => {
      await page.fill("#note", note);
      await page.click("#save");
      return page.evaluate(() => window.posted.pop());
    };
    const first = await save("First line\nSecond line");
    assert.strictEqual(first.t, "save");
    assert.match(first.name, /\.png$/);
    const [head, base64] = first.data.split(",");
    assert.strictEqual(head, "data:image/png;base64");
    assert.deepStrictEqual(Buffer.from(base64, "base64").subarray(0, 8), pngSignature);
    assert.strictEqual(await page.evaluate(() => window.posted.length), 0, "one message a press");

    const second = await save("Another note\nSecond line");
    assert.notStrictEqual(second.data, first.data, "the note's text is what is drawn");
  } finally {
    await browser.close();
  }
});
