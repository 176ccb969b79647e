// Opens the built terminal.html in headless Chromium, writes text through window.sic.render and
// reads it back with window.sic.screenText, and checks that the page posted "ready" with its size.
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
    window.chrome = { webview: { postMessage: message => window.posted.push(message), addEventListener() {} } };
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
  if (failures.length > 0) { console.error(failures.join('\n')); process.exitCode = 1; }
  else console.log(`terminal page ok: ${result.dimensions.columns}x${result.dimensions.rows}`);
} finally {
  await browser.close();
}
