// Cose comuni alle pagine del programma e degli schermi: chiamate JSON, date, firma su tela.
async function api(metodo, percorso, corpo) {
  const r = await fetch(percorso, {
    method: metodo, credentials: 'same-origin',
    headers: corpo === undefined ? {} : { 'Content-Type': 'application/json' },
    body: corpo === undefined ? undefined : JSON.stringify(corpo),
  });
  let j = null;
  try { j = await r.json(); } catch (e) { }
  return { ok: r.ok, stato: r.status, j: j || {} };
}

function dataIt(s) {
  return s && /^\d{4}-\d{2}-\d{2}/.test(s) ? s.slice(8, 10) + '/' + s.slice(5, 7) + '/' + s.slice(0, 4) : (s || '');
}

function esc(s) {
  return String(s ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
}

// Una tela su cui si firma col dito o col mouse; .png() dà l'immagine (data URL), null se vuota.
function tela(canvas) {
  const g = canvas.getContext('2d');
  let giu = false, segnata = false;
  g.lineWidth = 2.5; g.lineCap = 'round'; g.strokeStyle = '#111';
  const punto = e => { const r = canvas.getBoundingClientRect(); return [(e.clientX - r.left) * canvas.width / r.width, (e.clientY - r.top) * canvas.height / r.height]; };
  canvas.style.touchAction = 'none';
  canvas.addEventListener('pointerdown', e => { giu = true; g.beginPath(); g.moveTo(...punto(e)); });
  canvas.addEventListener('pointermove', e => { if (!giu) return; g.lineTo(...punto(e)); g.stroke(); segnata = true; });
  addEventListener('pointerup', () => { giu = false; });
  return {
    png: () => segnata ? canvas.toDataURL('image/png') : null,
    pulisci: () => { g.clearRect(0, 0, canvas.width, canvas.height); segnata = false; },
  };
}
