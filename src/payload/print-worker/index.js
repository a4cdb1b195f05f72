// Prints each waiting job of the customer's Valnoro print queue: its bytes, or the PDF that the browser
// makes of its HTML, go to the job's printer as one RAW spooler job through `Valnoro.exe --raw-print`.
const fs = require('fs');
const os = require('os');
const path = require('path');
const { pathToFileURL } = require('url');
const { execFile } = require('child_process');
const { izle } = require('../config');

// Resolves when the program exits 0; otherwise rejects with the program's own error text.
function calistir(dosya, argumanlar) {
  return new Promise((coz, reddet) => execFile(dosya, argumanlar, (hata, cikti, hataCiktisi) => (hata ? reddet(new Error(hataCiktisi.trim() || hata.message)) : coz())));
}

// Node cannot start a .NET exe off Windows, so there it runs through Mono.
function hamYazdir(yazici, dosya) {
  const argumanlar = [process.env.DRARERA_EXE, '--raw-print', yazici, dosya];
  return process.platform === 'win32' ? calistir(argumanlar.shift(), argumanlar) : calistir('mono', argumanlar);
}

// The browser that the supervisor found (CHROME_YOLU) prints the page headless to a PDF file.
async function pdfYap(html, dosya) {
  if (!process.env.CHROME_YOLU) throw new Error('HTML yazdırmak için Chrome, Edge veya Chromium bulunamadı.');
  const klasor = fs.mkdtempSync(path.join(os.tmpdir(), 'valnoro-tarayici-'));
  const sayfa = path.join(klasor, 'sayfa.html');
  try {
    fs.writeFileSync(sayfa, html);
    // Chromium refuses to start as root unless its sandbox is off.
    const root = process.getuid && process.getuid() === 0 ? ['--no-sandbox'] : [];
    await calistir(process.env.CHROME_YOLU, [...root, '--headless', '--disable-gpu', '--no-first-run', '--no-pdf-header-footer', '--user-data-dir=' + klasor, '--print-to-pdf=' + dosya, pathToFileURL(sayfa).href]);
  } finally {
    fs.rmSync(klasor, { recursive: true, force: true });
  }
}

async function yazdir(is) {
  const dosya = path.join(os.tmpdir(), 'valnoro-' + process.pid + '-' + is.id);
  try {
    if (is.html) await pdfYap(is.html, dosya);
    else fs.writeFileSync(dosya, Buffer.from(is.veri || '', 'base64'));
    await hamYazdir(is.yazici, dosya);
    return { durum: 'yazdirildi' };
  } finally {
    fs.rmSync(dosya, { force: true });
  }
}

izle('/api/yazdirma', yazdir);
