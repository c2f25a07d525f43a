// Manifesto e ricordino: righe di testo centrate (e, se scelta, la foto del defunto) disegnate su una
// tela nel carattere e nel formato scelti. I testi si correggono nei riquadri accanto.
const FORMATI = { a3l: [1190, 842], a3p: [842, 1190], a4l: [842, 595], a4p: [595, 842], '7x10': [420, 600], '8x12': [480, 720] };

function editor(canvas, pannello, stato) {
  const e = { stato, formato: 'a4p' };
  const foto = new Image();
  foto.onload = () => e.disegna();

  e.disegna = () => {
    const [w, h] = FORMATI[e.formato] || FORMATI.a4p;
    canvas.width = w; canvas.height = h;
    const g = canvas.getContext('2d');
    g.fillStyle = '#fff'; g.fillRect(0, 0, w, h);
    g.strokeStyle = '#222'; g.lineWidth = 3; g.strokeRect(12, 12, w - 24, h - 24);
    let y = h * 0.08;
    if (e.stato.foto && foto.naturalWidth) {
      const fh = h * 0.26, fw = fh * foto.naturalWidth / foto.naturalHeight;
      g.drawImage(foto, (w - fw) / 2, y, fw, fh);
      y += fh + h * 0.03;
    }
    const righe = e.stato.righe.filter(r => r.testo.trim());
    const passo = (h * 0.94 - y) / Math.max(righe.length, 1);
    g.fillStyle = '#111'; g.textAlign = 'center'; g.textBaseline = 'middle';
    for (const r of righe) {
      const corpo = Math.min(Math.round(passo * (r.grande ? 0.55 : 0.3)), Math.round(w / (r.grande ? 12 : 24)));
      g.font = `${r.grande ? 'bold ' : ''}${corpo}px "${e.stato.font}", serif`;
      const linee = aCapo(g, r.testo, w * 0.85);
      linee.forEach((l, i) => g.fillText(l, w / 2, y + passo / 2 + (i - (linee.length - 1) / 2) * corpo * 1.2));
      y += passo;
    }
  };

  e.mettiFoto = url => { e.stato.foto = url || null; if (url) foto.src = url; e.disegna(); };

  e.mostra = () => {
    pannello.innerHTML = e.stato.righe.map((r, i) => `<textarea data-i="${i}" rows="2" cols="50">${esc(r.testo)}</textarea>`).join('<br>');
    if (e.stato.foto) foto.src = e.stato.foto;
    e.disegna();
  };
  pannello.addEventListener('input', ev => { e.stato.righe[ev.target.dataset.i].testo = ev.target.value; e.disegna(); });
  e.mostra();
  return e;
}

function aCapo(g, testo, larghezza) {
  const linee = [];
  for (const paragrafo of testo.split('\n')) {
    let linea = '';
    for (const parola of paragrafo.split(' ')) {
      const prova = linea ? linea + ' ' + parola : parola;
      if (g.measureText(prova).width > larghezza && linea) { linee.push(linea); linea = parola; } else linea = prova;
    }
    linee.push(linea);
  }
  return linee;
}

// La galleria delle foto della pratica, per scegliere quella da mettere.
function galleria(foto, scegli) {
  const d = document.getElementById('galleria');
  d.hidden = !d.hidden;
  d.innerHTML = foto.map(f => `<img src="${esc(f.url)}" height="90" style="cursor:pointer;margin:2px">`).join('') || 'Nessuna foto nella pratica.';
  d.onclick = ev => { if (ev.target.tagName === 'IMG') { scegli(ev.target.getAttribute('src')); d.hidden = true; } };
}

// Le immagini da mettere nel riquadro della foto: i santi (prima la libreria EvviRia, poi quelli caricati
// dall'agenzia) e le immagini dell'agenzia per categoria. Qui si caricano e si eliminano.
async function immagini(metti) {
  const d = document.getElementById('immagini');
  const santi = (await api('GET', '/admin/api/santi')).j, altre = (await api('GET', '/admin/api/manifest-assets')).j;
  const voce = (url, nome, togli) => `<figure style="display:inline-block;margin:2px"><img src="${esc(url)}" height="70" alt="" data-metti="${esc(url)}" style="cursor:pointer">
    <figcaption>${esc(nome)} <button data-togli="${esc(togli)}">Elimina</button></figcaption></figure>`;
  d.innerHTML = `<p>Clicca un'immagine per metterla nel riquadro della foto.</p><h3>Santi</h3>`
    + santi.map(x => voce(x.url || x.file, x.nome, '/admin/api/santi/' + x.id)).join('')
    + `<form data-carica="/admin/api/santi"><input type="file" name="image" accept="image/png,image/jpeg,image/webp" required> <input name="name" placeholder="Nome del santo"> <button>Carica un santo</button></form>`
    + [...new Set(altre.map(x => x.categoria))].map(c => `<h3>Immagini · ${esc(c)}</h3>` + altre.filter(x => x.categoria === c).map(x => voce(x.path, x.nome, '/admin/api/manifest-assets/' + x.id)).join('')).join('')
    + `<form data-carica="/admin/api/manifest-assets"><input type="file" name="image" accept="image/png,image/jpeg,image/webp" required> <input name="name" placeholder="Nome"> <input name="categoria" placeholder="Categoria (es. cornici)"> <button>Carica un'immagine</button></form>
    <p id="immagini-esito"></p>`;
  const esito = r => { if (r.ok) immagini(metti); else document.getElementById('immagini-esito').textContent = messaggio(r); };
  d.onclick = async ev => {
    if (ev.target.dataset.metti) metti(ev.target.dataset.metti);
    if (ev.target.dataset.togli) esito(await api('DELETE', ev.target.dataset.togli));
  };
  d.querySelectorAll('form').forEach(f => f.onsubmit = async ev => { ev.preventDefault(); esito(await api('POST', f.dataset.carica, new FormData(f))); });
}
