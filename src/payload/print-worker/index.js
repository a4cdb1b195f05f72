// Prints each waiting job of the customer's Valnoro print queue: its bytes go to the job's printer as
// one RAW spooler job through `Valnoro.exe --raw-print`.
const fs = require('fs');
const os = require('os');
const path = require('path');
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

async function yazdir(is) {
  const dosya = path.join(os.tmpdir(), 'valnoro-' + process.pid + '-' + is.id);
  try {
    fs.writeFileSync(dosya, Buffer.from(is.veri || '', 'base64'));
    await hamYazdir(is.yazici, dosya);
    return { durum: 'yazdirildi' };
  } finally {
    fs.rmSync(dosya, { force: true });
  }
}

izle('/api/yazdirma', yazdir);
