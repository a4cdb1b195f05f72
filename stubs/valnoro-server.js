// Stand-in for the Valnoro web service: one account and its print and WhatsApp queues, in memory.
// Start: node stubs/valnoro-server.js PORT EPOSTA SIFRE
const http = require('http');
const crypto = require('crypto');

const [port, eposta, sifre] = process.argv.slice(2);
const anahtar = crypto.randomBytes(16).toString('hex');
const kuyruklar = { yazdirma: [], whatsapp: [] };
let qr = null;

http.createServer((istek, yanit) => {
  let govde = '';
  istek.on('data', parca => { govde += parca; });
  istek.on('end', () => {
    const gonder = (kod, veri) => { yanit.writeHead(kod, { 'Content-Type': 'application/json' }); yanit.end(JSON.stringify(veri)); };
    let veri;
    try { veri = govde ? JSON.parse(govde) : {}; } catch { return gonder(400, { hata: 'Geçersiz JSON' }); }
    const post = istek.method === 'POST';
    if (post && istek.url === '/api/giris') {
      return veri.eposta === eposta && veri.sifre === sifre ? gonder(200, { anahtar }) : gonder(401, { hata: 'E-posta veya şifre yanlış' });
    }
    if (istek.headers.authorization !== 'Bearer ' + anahtar) return gonder(401, { hata: 'Oturum gerekli' });
    if (istek.url === '/api/whatsapp/qr') {
      if (post) qr = veri.qr;
      return gonder(200, { qr });
    }
    const yol = istek.url.match(/^\/api\/(yazdirma|whatsapp)(?:\/(\d+))?$/);
    if (!yol) return gonder(404, { hata: 'Bulunamadı' });
    const kuyruk = kuyruklar[yol[1]];
    if (!post) return gonder(200, kuyruk);
    if (!yol[2]) {
      const kayit = { ...veri, id: kuyruk.length + 1, durum: 'bekliyor' };
      kuyruk.push(kayit);
      return gonder(201, kayit);
    }
    const kayit = kuyruk[yol[2] - 1];
    if (!kayit) return gonder(404, { hata: 'Bulunamadı' });
    kayit.durum = veri.durum;
    if (veri.hata) kayit.hata = veri.hata; else delete kayit.hata;
    gonder(200, kayit);
  });
}).listen(Number(port), '127.0.0.1', () => console.log('Valnoro hizmeti dinliyor: http://127.0.0.1:' + port));
