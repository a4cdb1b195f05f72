// Links the customer's WhatsApp through Baileys, with its session in VALNORO_WA_OTURUM, shows each QR
// code in Valnoro (Settings > WhatsApp), and while linked sends the waiting messages of the Valnoro
// WhatsApp queue.
const { default: makeWASocket, useMultiFileAuthState } = require('@whiskeysockets/baileys');
const { istek, izle } = require('../config');

let soket = null; // set while the link is open

async function baglan() {
  const { state, saveCreds } = await useMultiFileAuthState(process.env.VALNORO_WA_OTURUM);
  const yeni = makeWASocket({ auth: state });
  yeni.ev.on('creds.update', saveCreds);
  yeni.ev.on('connection.update', ({ connection, qr }) => {
    if (qr) istek('POST', '/api/whatsapp/qr', { qr }).then(() => console.log('WhatsApp QR kodu Valnoro’ya gönderildi.'), hata => console.error('QR kodu gönderilemedi: ' + hata.message));
    if (connection === 'open') { soket = yeni; console.log('WhatsApp bağlandı.'); }
    if (connection === 'close') {
      soket = null;
      console.log('WhatsApp bağlantısı kapandı, yeniden bağlanılıyor.');
      setTimeout(() => baglan().catch(hata => { console.error('Hata: ' + hata.message); process.exit(1); }), 3000);
    }
  });
}

// A message waits in the queue until the link is open.
izle('/api/whatsapp', async mesaj => {
  if (!soket) return null;
  await soket.sendMessage(mesaj.telefon + '@s.whatsapp.net', { text: mesaj.metin });
  return { durum: 'gonderildi' };
}, baglan);
