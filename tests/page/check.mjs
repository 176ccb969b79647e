// Opens the built terminal.html in headless Chromium, writes text through window.sic.render and
// reads it back with window.sic.screenText, and checks that the page posted "ready" with its size;
// then what the page posts and places: program status, keys, find, cells and pictures.
// Usage: node check.mjs <folder holding the built terminal.html> [chromium path]
import puppeteer from 'puppeteer-core';
import path from 'node:path';

const folder = path.resolve(process.argv[2]);
const browser = await puppeteer.launch({ executablePath: process.argv[3] ?? '/usr/bin/chromium', args: ['--no-sandbox'] });
try {
  const page = await browser.newPage();
  // Stands in for WebView2's chrome.webview, recording what the page posts.
  await page.evaluateOnNewDocument(() => {
    window.posted = [];
    window.chrome = { webview: { postMessage: message => window.posted.push(message), addEventListener(_, listener) { window.fromApp = listener; } } };
  });
  await page.goto('file://' + path.join(folder, 'terminal.html'));
  await page.waitForFunction(() => window.sic !== undefined);
  await page.evaluate(() => window.sic.render('hello \x1b[31mred\x1b[0m world\r\nsecond line'));
  const result = await page.evaluate(() => ({
    text: window.sic.screenText(), row: window.sic.rowOf('second'), column: window.sic.columnOf('red'),
    ready: window.posted.find(message => message.type === 'ready'), dimensions: window.sic.dimensions(),
  }));
  const failures = [];
  if (result.text !== 'hello red world\nsecond line') failures.push('screen text: ' + JSON.stringify(result.text));
  if (result.row !== 1 || result.column !== 6) failures.push(`position of the text: row ${result.row}, column ${result.column}`);
  if (!result.ready || result.ready.columns !== result.dimensions.columns || result.ready.rows < 1) failures.push('ready: ' + JSON.stringify(result.ready));

  // Program status, a key, find with copy on select, cells after a wide character, and pictures,
  // PNG and raw pixels, placed where the text before them left the cursor.
  const more = await page.evaluate(async () => {
    const posted = type => window.posted.filter(message => message.type === type);
    await window.sic.render('\x1b]9;5;state=working:progress=40\x07');
    const status = posted('program-status').map(message => message.body);
    const keyed = window.sic.key('a', {}) && posted('input').some(message => message.data === 'a');
    window.sic.setAppearance({ theme: {}, fontFamily: 'monospace', fontSize: 14, copyOnSelect: true, petImages: true });
    window.sic.find('red', { backward: false, incremental: false });
    const findCopied = posted('shortcut').some(message => message.name === 'copy');
    await window.sic.render('\x1b[2J\x1b[H\u4e2d wide-word');
    const cells = window.sic.columnOf('wide-word');
    await window.sic.render('\r\nab');
    window.fromApp({ data: { type: 'kitty-image', id: 1, key: 1, columns: 2, rows: 1, format: 100, width: 0, height: 0, data: 'iVBORw0KGgo=' } });
    await window.sic.render('cd');
    // Raw RGB pixels land at the cursor as the PNG did: two cells to its right past 'cd', on its row.
    window.fromApp({ data: { type: 'kitty-image', id: 2, key: 2, columns: 2, rows: 1, format: 24, width: 2, height: 2, data: btoa('\xc8'.repeat(12)) } });
    await window.sic.render('');
    const shown = window.sic.petImages().shown;
    const [png, raw] = ['#images img', '#images canvas'].map(selector => document.querySelector(selector).getBoundingClientRect());
    const rawPlaced = raw.top === png.top && Math.abs(raw.left - png.left - 2 * png.width) < 0.5 && raw.width === png.width;
    return { status, keyed, findCopied, cells, shown, rawPlaced, after: window.sic.columnOf('cd'), row: window.sic.rowOf('cd') };
  });
  if (more.status.join() !== 'state=working:progress=40') failures.push('program status: ' + JSON.stringify(more.status));
  if (!more.keyed) failures.push('key a: not posted as input');
  if (more.findCopied) failures.push('find copied its match');
  if (more.cells !== 3) failures.push('columnOf after a wide character: ' + more.cells);
  if (more.shown.join() !== '1,2' || more.row !== 1 || more.after !== 4 || !more.rawPlaced) failures.push('picture: ' + JSON.stringify(more));
  if (failures.length > 0) { console.error(failures.join('\n')); process.exitCode = 1; }
  else console.log(`terminal page ok: ${result.dimensions.columns}x${result.dimensions.rows}`);
} finally {
  await browser.close();
}
