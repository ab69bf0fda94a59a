// The game page in headless Chromium, served at the program's URL with the program's own headers.
const test = require('node:test'), assert = require('node:assert'), fs = require('fs');
const src = __dirname + '/../src/';
const headers = Object.fromEntries(fs.readFileSync(src + 'Program.cs', 'utf8').match(/"(Content-Type: [^"]*)"/)[1]
  .split('\\r\\n').map(h => h.split(/: (.*)/).slice(0, 2)));

test('game page: pairs, pause, save, buttons', async () => {
  const browser = await require('playwright-core').chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--headless',
    '--no-sandbox', '--disable-gpu', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'] });
  try {
    const page = await browser.newPage(), run = f => page.evaluate(f);
    await page.route('**/*', r => r.fulfill(r.request().url() == 'https://mahjong.invalid/' ? { headers, body: fs.readFileSync(src + 'game.html') } : { status: 204 }));
    await page.addInitScript(() => {
      document.addEventListener('securitypolicyviolation', e => posted.push(e.violatedDirective));
      window.chrome = { webview: Object.assign(new EventTarget(), { postMessage: m => posted.push(m) }) }; posted = [];
    });
    await page.goto('https://mahjong.invalid/');
    // A full board: (3,3)-(3,4) are an adjacent pair; (3,6) and (4,8) are equal but walled in.
    await run(() => { g = g.map((row, r) => row.map((v, c) => v && 1 + (r + 2 * c) % 20)); g[3][3] = g[3][4] = 23; g[3][6] = g[4][8] = 24; sel = null; draw(); });
    const tile = (r, c) => page.locator('#b .t').nth((r - 1) * 12 + c - 1).click();
    await tile(3, 3); await tile(3, 4); await tile(3, 6); await tile(4, 8);
    assert.deepStrictEqual(await run(() => [g[3][3], g[3][4], g[3][6], g[4][8], sel]), [0, 0, 24, 24, [4, 8]]);

    await run(() => chrome.webview.dispatchEvent(new MessageEvent('message', { data: 'pause' })));
    const paused = await run(() => [modal.open, time]);
    await page.waitForTimeout(1500);
    assert.deepStrictEqual(await run(() => [modal.open, time]), paused);
    await page.click('#ok'); await page.waitForTimeout(1200);
    assert.ok(await run(() => time) > paused[1]);

    const before = await run(() => { save(); return JSON.stringify([g, time]); });
    await page.reload();
    assert.strictEqual(await run(() => JSON.stringify([g, time])), before);
    await page.click('#full'); await page.click('#home');
    assert.deepStrictEqual(await run(() => posted), ['fullscreen', 'homepage']);
  } finally { await browser.close(); }
});
