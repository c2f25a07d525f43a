// Il totem d'ingresso e il display di sala: ogni 30 secondi i dati dal programma (/api/schermi/dati).
let slide = [], diapositiva = 0;

function data(s) { return s ? new Date(s + 'T12:00').toLocaleDateString('it-IT', { weekday: 'long', day: 'numeric', month: 'long' }) : ''; }

function defunto(d) {
  return `<article>
    ${d.foto ? `<img src="${esc(d.foto)}" alt="">` : ''}
    <h2>${esc(d.nome)} ${esc(d.cognome)}</h2>
    <p>${d.data_nascita ? esc(dataIt(d.data_nascita)) + ' – ' : ''}${esc(dataIt(d.data_decesso))}</p>
    ${d.funerale_data ? `<p>Funerale ${esc(data(d.funerale_data))}${d.funerale_ora ? ' alle ' + esc(d.funerale_ora) : ''}${d.chiesa ? ' · ' + esc(d.chiesa) : ''}</p>` : ''}
    ${d.partenza_luogo ? `<p>${esc(d.partenza)}: ${esc(d.partenza_luogo)}</p>` : ''}
    ${d.destinazione ? `<p>Destinazione: ${esc(d.destinazione)}</p>` : ''}
    ${d.orari_visita ? `<p>Visite: ${esc(d.orari_visita)}</p>` : ''}
  </article>`;
}

async function aggiorna() {
  const r = await fetch('/api/schermi/dati' + location.search, { credentials: 'same-origin' });
  if (r.status === 401) { location.href = '/schermi/index.html'; return; }
  const j = await r.json();
  document.getElementById('agenzia').textContent = j.agenzia;
  stileSchermo(j.stile, 'article img');
  document.getElementById('ora').textContent = new Date(j.ora).toLocaleString('it-IT', { weekday: 'long', day: 'numeric', month: 'long', hour: '2-digit', minute: '2-digit' });
  const occupate = (j.defunti || []).filter(s => s.defunto);
  document.getElementById('sale').innerHTML = occupate
    .map(s => `<section><h3>${esc(s.nome)}${s.numero ? ' · ' + esc(s.numero) : ''}</h3>${defunto(s.defunto)}</section>`).join('');
  slide = occupate.length ? [] : (j.slide || []);
  mostraSlide();
}

function mostraSlide() {
  const img = document.getElementById('slide');
  img.hidden = slide.length === 0;
  if (slide.length) img.src = slide[diapositiva++ % slide.length].url;
}

aggiorna();
setInterval(aggiorna, 30000);
setInterval(mostraSlide, 8000);
