// The tracker page: polls /api/state about once a second, loads /api/catalog again whenever the
// state names another catalogue version, and draws the checklist with its hints.
'use strict';

const BIOMES = { 1: 'Meadows', 2: 'Swamp', 4: 'Mountain', 8: 'Black Forest', 16: 'Plains', 32: 'Ashlands', 64: 'Deep North', 256: 'Ocean', 512: 'Mistlands' };
const OPS = ['≥', '='];
const SLOT_STATUS = ['cooking', 'done', 'burnt'];
let cat = null;

const $ = id => document.getElementById(id);

function el(tag, cls, text) {
  const e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text != null) e.textContent = text;
  return e;
}

function name(key) { return (cat && cat.names[key]) || key; }

function num(v) { return Math.round(v * 10) / 10; }

function biomes(bits) {
  if (bits === -1) return 'everywhere';
  const found = Object.keys(BIOMES).filter(b => bits & b).map(b => BIOMES[b]);
  return found.length ? found.join(', ') : 'none';
}

// A material with what the player holds, in nearby chests too, and where the nearest chest is.
function material(st, [tok, amount, upgradeOnly]) {
  const have = (st.inv || {})[tok] || 0;
  const chests = st.avail && st.avail.chestInv[tok];
  const dist = (st.chestDist || {})[tok];
  return name(tok) + ' ' + have + (chests ? '+' + chests + ' in chests' + (dist != null ? ' (' + dist + ' m)' : '') : '')
    + '/' + amount + (upgradeOnly ? ' (upgrade only)' : '');
}

function itemAvailability(st, tok) {
  const a = st.avail && st.avail.items[tok];
  const k = st.known && st.known.items[tok];
  const lines = [];
  if (a) lines.push(a[0] ? 'Can craft now' : a[1] ? 'Has the materials' : 'Missing materials');
  const known = a ? a[2] : k && k[0];
  const undiscovered = a ? a[3] : k && k[1];
  const level = a ? a[4] : k && k[2];
  if (known === false) lines.push('Recipe not known yet' + (undiscovered.length ? '; undiscovered: ' + undiscovered.map(name).join(', ') : ''));
  if (level != null && (a || k)) lines.push('Station level known: ' + level);
  return lines;
}

function pieceAvailability(st, tok) {
  const a = st.avail && st.avail.pieces[tok];
  const k = st.known && st.known.pieces[tok];
  const lines = [];
  if (a) lines.push(a[0] ? 'Can build now' : !a[1] ? 'Station not in range' : !a[2] ? 'Missing materials' : 'Cannot build yet');
  const known = a ? a[3] : k && k[0];
  const undiscovered = a ? a[4] : k && k[1];
  if (known === false) lines.push('Piece not known yet' + (undiscovered.length ? '; undiscovered: ' + undiscovered.map(name).join(', ') : ''));
  return lines;
}

function itemHints(st, tok, key) {
  const lines = [];
  for (const r of cat.recipes[tok] || []) {
    const where = r.station ? 'at ' + name(r.station) + ' level ' + r.level : 'by hand';
    lines.push('Recipe ' + where + (r.enabled ? '' : ' (disabled)') + (r.upgradeOnly ? ' (upgrade only)' : '') + ': '
      + (r.oneOf ? 'one of ' : '') + r.mats.map(m => material(st, m)).join(', '));
  }
  const s = cat.itemInfo[tok];
  if (s) {
    const food = s.f.some(v => v) ? s.f : s.ap;
    if (food && food.some(v => v)) lines.push('Food: ' + food[0] + ' health, ' + food[1] + ' stamina, ' + food[2] + ' eitr');
    const stats = [['damage', s.dmg], ['armor', s.arm], ['durability', s.dur], ['block', s.blk]].filter(x => x[1]);
    if (stats.length) lines.push(stats.map(x => x[0] + ' ' + num(x[1])).join(', '));
  }
  for (const r of cat.cook) if (r[0] === tok) lines.push('Cook ' + name(r[2]) + ' on ' + name(r[1]) + ' (' + r[3] + ' s' + (r[4] === '1' ? ', needs fuel' : '') + ')');
  for (const r of cat.ferment) if (r[0] === tok) lines.push('Ferment ' + name(r[2]) + ' in ' + name(r[1]) + ' (gives ' + r[3] + ')');
  for (const r of cat.smelt) if (r[0] === tok) lines.push('Smelt ' + name(r[2]) + ' in ' + name(r[1]));
  if (cat.drops[tok]) lines.push('Dropped by ' + cat.drops[tok].map(name).join(', '));
  if (cat.pickables[key]) lines.push('Picked from ' + cat.pickables[key].map(name).join(', '));
  if (cat.fishBiomes[tok] != null) lines.push('Caught in ' + biomes(cat.fishBiomes[tok]) + (cat.fishBaits[tok] ? '; bait: ' + cat.fishBaits[tok].map(name).join(', ') : ''));
  return lines.concat(itemAvailability(st, tok));
}

function hints(st, req) {
  const [kind, key, , , , itemTok] = req;
  const tok = itemTok || key;
  let lines = [];
  if (kind === 'craft' || kind === 'food' || kind === 'pickup' || kind === 'pickable') lines = itemHints(st, tok, key);
  if (kind === 'pickable') {
    const gives = Object.keys(cat.pickables).filter(item => cat.pickables[item].includes(key));
    if (gives.length) lines.push('Gives ' + gives.map(name).join(', '));
  }
  if (kind === 'kill') {
    const c = Object.values(cat.creatures).find(row => row[0] === key);
    if (c) {
      lines.push((c[4] ? 'Boss. ' : '') + (c[2] ? 'Spawns in ' + biomes(c[2]) : 'No natural spawn'));
      if (c[3]) lines.push('Raids (' + c[5].join(', ') + ') in ' + biomes(c[3]));
    }
  }
  if (kind === 'piece') {
    const p = Object.values(cat.pieces).find(x => x.name === key);
    if (p) {
      lines.push('Built with ' + name(p.tool) + (p.station ? ' near ' + name(p.station) : '') + ': ' + p.mats.map(m => material(st, m)).join(', '));
      lines = lines.concat(pieceAvailability(st, key));
    }
  }
  if (kind === 'stat' && cat.treeBiomes[key] != null) lines.push('Trees grow in ' + biomes(cat.treeBiomes[key]));
  if (cat.modded[key]) lines.push('Added by ' + cat.modded[key]);
  return lines;
}

function drawRequirement(st, req, i, row) {
  const [kind, key, need, op, mod] = req;
  const value = row[1][i];
  const met = op === 1 ? value === need : value >= need;
  const label = kind === 'other' ? name('ach:' + key) : name(key);
  const div = el('div', 'req' + (met ? ' met' : ''));
  div.append(el('span', null, kind + (mod ? ' (modifier ' + mod + ')' : '') + ': ' + label + ' '),
    el('span', 'val', num(value) + ' ' + (OPS[op] || '') + ' ' + num(need)));
  const extra = [];
  if (row[2][i] != null) extra.push('slot 0: ' + num(row[2][i]));
  if (kind === 'stat' && st.current[key] != null) extra.push('now: ' + num(st.current[key]));
  if (extra.length) div.append(el('span', 'muted', ' (' + extra.join(', ') + ')'));
  for (const h of hints(st, req)) div.append(el('div', 'hint', h));
  return div;
}

function drawList(st) {
  const list = $('list');
  list.textContent = '';
  let current = -1;
  cat.achievements.forEach((a, i) => {
    const row = st.ach[i];
    if (!row) return;
    if (a.list !== current) list.append(el('h2', null, 'List ' + (current = a.list)));
    const hidden = a.secret && !row[0];
    const box = el('div', 'ach' + (row[0] ? ' done' : ''));
    box.append(el('span', 'title', (row[0] ? '✔ ' : '') + (hidden ? 'Secret achievement' : a.name)), el('span', 'diff', ' ' + a.diff));
    if (!hidden) box.append(el('div', 'muted', a.desc));
    a.reqs.forEach((req, j) => box.append(drawRequirement(st, req, j, row)));
    list.append(box);
  });
}

function drawStations(st) {
  const sec = $('stations');
  sec.textContent = '';
  if (!st.stations.length) return;
  sec.append(el('h2', null, 'Nearby stations'));
  for (const s of st.stations) {
    const div = el('div', null, s.kind + ': ' + s.name + ', ' + s.dist + ' m, owner ' + s.owner + (s.level != null ? ', level ' + s.level : ''));
    for (const slot of s.slots || []) div.append(el('div', 'hint', slot[2] + ' (' + (SLOT_STATUS[slot[1]] || 'status ' + slot[1]) + ')'));
    sec.append(div);
  }
}

function draw(st) {
  $('who').textContent = st.player + ' in ' + st.world + ', difficulty ' + st.currentDiff;
  $('built').textContent = 'catalogue ' + cat.built;
  const c = st.cheat;
  const why = [c.usedCheats && 'cheats used', c.cheatedItem && 'cheated item', c.modded && 'modded game'].filter(x => x);
  $('cheat').textContent = !c.canGet || why.length ? 'Achievements cannot be earned' + (why.length ? ': ' + why.join(', ') : '') : '';
  const av = st.avail;
  if (av) $('who').textContent += (av.station ? ', at ' + av.station + ' level ' + av.level : '') + (av.tool ? ', holding ' + av.tool : '');
  drawStations(st);
  drawList(st);
  const p = st.perf;
  $('foot').textContent = 'tick ' + p.tickMs + ' ms (max ' + p.maxTickMs + '), catalogue ' + p.catalogMs + ' ms, availability ' + p.availMs
    + ' ms, ' + p.bytes + ' bytes' + (av ? '; verified ' + av.verify.checked + ', mismatches ' + av.verify.mismatches
    + (av.verify.last ? ' (last: ' + av.verify.last + ')' : '') + (av.chests >= 0 ? '; ' + av.chests + ' chests nearby' : '') : '');
}

async function getJson(path) {
  const r = await fetch(path);
  if (!r.ok) throw new Error(path + ': HTTP ' + r.status);
  return r.json();
}

async function poll() {
  try {
    const st = await getJson('/api/state');
    $('error').textContent = st.ok ? '' : st.reason;
    if (st.ok) {
      if (!cat || cat.v !== st.catalogV) cat = await getJson('/api/catalog');
      draw(st);
    }
  } catch (e) {
    let msg = String(e);
    try { const h = await getJson('/api/host'); if (h.error) msg += ' (last error: ' + h.error + ')'; } catch (e2) { /* the host is down too */ }
    $('error').textContent = msg;
  }
  setTimeout(poll, 1000);
}

$('rebuild').onclick = () => fetch('/api/rebuild');
poll();
