// Stand-in for @whiskeysockets/baileys and WhatsApp's servers, with only the members the wa-worker calls.
// Without a saved session the socket shows a QR code, which the phone in WHATSAPP_TELEFON, when set,
// scans. The session is creds.json in the auth folder, written by saveCreds; each message sent is a
// line of giden.jsonl there.
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const { EventEmitter } = require('events');

async function useMultiFileAuthState(klasor) {
  const dosya = path.join(klasor, 'creds.json');
  const state = { creds: fs.existsSync(dosya) ? JSON.parse(fs.readFileSync(dosya, 'utf8')) : {}, keys: { klasor } };
  const saveCreds = async () => {
    fs.mkdirSync(klasor, { recursive: true });
    fs.writeFileSync(dosya, JSON.stringify(state.creds));
  };
  return { state, saveCreds };
}

function makeWASocket({ auth }) {
  const ev = new EventEmitter();
  let acik = false;
  const ac = () => { acik = true; ev.emit('connection.update', { connection: 'open' }); };
  setImmediate(() => {
    ev.emit('connection.update', { connection: 'connecting' });
    if (auth.creds.me) return ac();
    ev.emit('connection.update', { qr: '2@' + crypto.randomBytes(32).toString('base64') });
    const telefon = process.env.WHATSAPP_TELEFON;
    if (!telefon) return;
    setTimeout(() => {
      auth.creds.me = { id: telefon + '@s.whatsapp.net' };
      ev.emit('creds.update', { me: auth.creds.me });
      ac();
    }, 1000);
  });
  return {
    ev,
    async sendMessage(jid, { text }) {
      if (!acik) throw new Error('WhatsApp bağlı değil.');
      fs.appendFileSync(path.join(auth.keys.klasor, 'giden.jsonl'), JSON.stringify({ jid, text }) + '\n');
      return { key: { remoteJid: jid, fromMe: true, id: crypto.randomBytes(8).toString('hex') } };
    },
  };
}

module.exports = { default: makeWASocket, makeWASocket, useMultiFileAuthState };
