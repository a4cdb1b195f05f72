// The address of the Valnoro service that both workers use, and their one way of reaching it.
const sunucu = process.env.VALNORO_SUNUCU || 'https://valnoro.example';
let anahtar;

async function istek(yontem, yol, govde) {
  const yanit = await fetch(sunucu + yol, { method: yontem, headers: { 'Content-Type': 'application/json', Authorization: 'Bearer ' + anahtar }, body: govde && JSON.stringify(govde) });
  if (!yanit.ok) throw Object.assign(new Error('Valnoro ' + yol + ' isteğine ' + yanit.status + ' yanıtını verdi.'), { durum: yanit.status });
  return yanit.json();
}

// Logs in with the customer's login, runs basla, then every two seconds hands each waiting item of the
// queue to isle and reports the durum it returns, or "hata" with the reason it throws; an item it
// returns nothing for stays waiting. A refused login ends the process with the line the setup dialog
// looks for; any other failure ends it too, and the supervisor restarts both workers.
function izle(kuyruk, isle, basla) {
  (async () => {
    try {
      ({ anahtar } = await istek('POST', '/api/giris', { eposta: process.env.VALNORO_EPOSTA, sifre: process.env.VALNORO_SIFRE }));
    } catch (hata) {
      if (hata.durum !== 401) throw hata;
      console.log('Giriş yapılamadı: e-posta veya şifre kabul edilmedi.');
      process.exit(2);
    }
    console.log('Kuyruk izleniyor: ' + kuyruk);
    if (basla) await basla();
    for (;;) {
      for (const kayit of await istek('GET', kuyruk)) {
        if (kayit.durum !== 'bekliyor') continue;
        const sonuc = await isle(kayit).catch(hata => ({ durum: 'hata', hata: hata.message }));
        if (!sonuc) continue;
        console.log(kuyruk + '/' + kayit.id + ': ' + sonuc.durum + (sonuc.hata ? ' (' + sonuc.hata + ')' : ''));
        await istek('POST', kuyruk + '/' + kayit.id, sonuc);
      }
      await new Promise(coz => setTimeout(coz, 2000));
    }
  })().catch(hata => { console.error('Hata: ' + hata.message); process.exit(1); });
}

module.exports = { istek, izle };
