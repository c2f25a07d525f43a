// Cose comuni alle pagine del programma e degli schermi: chiamate JSON, date, firma su tela.

// Un FormData (i file) parte com'è, il resto come JSON.
async function api(metodo, percorso, corpo) {
  const modulo = corpo instanceof FormData;
  const r = await fetch(percorso, {
    method: metodo, credentials: 'same-origin',
    headers: corpo === undefined || modulo ? {} : { 'Content-Type': 'application/json' },
    body: corpo === undefined || modulo ? corpo : JSON.stringify(corpo),
  });
  let j = null;
  try { j = await r.json(); } catch (e) { }
  return { ok: r.ok, stato: r.status, j: j || {} };
}

// Il motivo di un rifiuto, con il nome che gli dà ogni rotta (errore, error, message, demo).
function messaggio(r) {
  return r.j.errore || r.j.error || r.j.message || r.j.demo || (r.ok ? '' : 'Non riuscito (' + r.stato + ')');
}

// Gli errori di ogni campo (campi) negli <span data-campo="nome"> dentro "dove"; il motivo in "esito".
function mostraErrori(dove, r, esito) {
  dove.querySelectorAll('[data-campo]').forEach(s => s.textContent = (r.j.campi || {})[s.dataset.campo] || '');
  if (esito) { esito.className = r.ok ? '' : 'errore'; esito.textContent = r.ok ? 'Salvato.' : messaggio(r); }
}

// Un campo di un modulo: [nome, etichetta, tipo], con tipo un tipo di <input>, 'si' per una casella,
// o un elenco di [valore, testo] (una scelta; più caselle se il valore è un elenco).
function casella([nome, etichetta, tipo], v) {
  const err = ` <span class="errore" data-campo="${nome}"></span>`;
  if (Array.isArray(tipo) && Array.isArray(v))
    return `${etichetta}: ${tipo.map(([k, t]) => `<label><input type="checkbox" name="${nome}" value="${esc(k)}" ${v.includes(k) ? 'checked' : ''}> ${esc(t)}</label>`).join(' ')}${err}`;
  if (Array.isArray(tipo))
    return `<label>${etichetta} <select name="${nome}">${tipo.map(([k, t]) => `<option value="${esc(k)}" ${String(k) === String(v ?? '') ? 'selected' : ''}>${esc(t)}</option>`).join('')}</select></label>${err}`;
  if (tipo === 'si') return `<label><input type="checkbox" name="${nome}" ${v == 1 ? 'checked' : ''}> ${etichetta}</label>${err}`;
  return `<label>${etichetta} <input name="${nome}" type="${tipo || 'text'}" value="${esc(v)}"></label>${err}`;
}

// I valori di un modulo fatto di caselle: le caselle sì/no come vero/falso, quelle di un gruppo come elenco.
function valori(f) {
  const v = {};
  for (const el of f.elements) {
    if (!el.name) continue;
    if (el.type === 'checkbox' && el.value !== 'on') { v[el.name] ||= []; if (el.checked) v[el.name].push(el.value); }
    else v[el.name] = el.type === 'checkbox' ? el.checked : el.value;
  }
  return v;
}

// Un elenco che si cambia riga per riga (PUT percorso/id, DELETE), con una riga vuota in fondo per aggiungere (POST).
// opz.nuovo: i valori della riga nuova; opz.adatta(corpo, id): il corpo prima di mandarlo; opz.extra(riga): altro HTML;
// opz.poi: che cosa ridisegnare dopo un cambio (di solito l'elenco stesso).
async function modificabili(dove, percorso, campi, opz = {}) {
  const r = await api('GET', percorso);
  if (!r.ok) return dove.textContent = messaggio(r);
  const righe = [...r.j, null];
  dove.innerHTML = righe.map(x => `<form data-id="${x ? esc(x.id) : ''}">${campi.map(c => casella(c, (x || opz.nuovo || {})[c[0]])).join(' ')}
    <button>${x ? 'Salva' : 'Aggiungi'}</button> ${x ? '<button type="button" data-elimina>Elimina</button> ' + (opz.extra ? opz.extra(x) : '') : ''}
    <span class="errore" data-campo="_"></span> <span></span></form>`).join('');
  const ancora = opz.poi || (() => modificabili(dove, percorso, campi, opz));
  dove.querySelectorAll('form').forEach(f => {
    const id = f.dataset.id, qui = percorso + '/' + encodeURIComponent(id);
    f.onsubmit = async e => {
      e.preventDefault();
      const corpo = opz.adatta ? opz.adatta(valori(f), id) : valori(f);
      const r = await api(id ? 'PUT' : 'POST', id ? qui : percorso, corpo);
      r.ok ? ancora() : mostraErrori(f, r, f.lastElementChild);
    };
    if (id) f.querySelector('[data-elimina]').onclick = async () => {
      const r = await api('DELETE', qui);
      r.ok ? ancora() : mostraErrori(f, r, f.lastElementChild);
    };
  });
}

function dataIt(s) {
  return s && /^\d{4}-\d{2}-\d{2}/.test(s) ? s.slice(8, 10) + '/' + s.slice(5, 7) + '/' + s.slice(0, 4) : (s || '');
}

function esc(s) {
  return String(s ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
}

// L'aspetto scelto sull'Agenzia per gli schermi (stile di /api/schermi/dati e /api/libro/dati): i colori del tema
// (il classico lascia quelli della pagina), la cornice della foto del defunto (i selettori in "foto": ovale o
// rettangolare) e il logo nell'<img id="logo">.
const TEMI_SCHERMI = { carrara: ['#f3f0ea', '#2a2a2a'], notte: ['#000', '#ddd'], verde: ['#1f3a2d', '#f1efe6'] };
function stileSchermo(s, foto) {
  if (!s) return;
  const [sfondo, testo] = TEMI_SCHERMI[s.stile] || [];
  const regole = document.getElementById('stile-schermo') || document.head.appendChild(Object.assign(document.createElement('style'), { id: 'stile-schermo' }));
  regole.textContent = (sfondo ? `body{background:${sfondo};color:${testo}} ` : '')
    + `${foto}{border-radius:${s.cartiglio === 'rett' ? '4px' : '50%'}} #logo{max-height:5rem}`;
  const logo = document.getElementById('logo');
  logo.hidden = !s.url;
  if (s.url) logo.src = s.url;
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
