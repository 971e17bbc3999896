// The tray helper's usage worker: one JSON object a line on stdin and stdout, logs on stderr.
// It detects whether the assistant app uses the official login, collects token counts from its
// session logs in official mode (never prompt or reply text, and never writing to its folder),
// prices and posts them to the Portal, and reports the Portal's usage figures.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import crypto from 'node:crypto';
import readline from 'node:readline';

const argumentIndex = process.argv.indexOf('--state-dir');
let stateDir = argumentIndex > 0 ? process.argv[argumentIndex + 1] : process.cwd();
let config = null, binding = null, ledger = null, active = false, interval = null, queue = Promise.resolve();

const send = (message) => process.stdout.write(JSON.stringify(message) + '\n');
const log = (...parts) => console.error('[worker]', ...parts);
const codexHome = () => process.env.CODEX_HOME || path.join(os.homedir(), '.codex');
const round = (value) => Math.round(value * 1e6) / 1e6;
const readJson = (file) => { try { return JSON.parse(fs.readFileSync(file, 'utf8')); } catch { return null; } };
function writeJson(file, value) {
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file + '.tmp', JSON.stringify(value));
  fs.renameSync(file + '.tmp', file);
}

/** "official" when config.toml selects no provider or "openai" and auth.json holds tokens. */
function detectMode() {
  const text = (() => { try { return fs.readFileSync(path.join(codexHome(), 'config.toml'), 'utf8'); } catch { return ''; } })();
  const topLevel = text.split(/^\s*\[/m)[0];
  const provider = (topLevel.match(/^\s*model_provider\s*=\s*["']([^"']*)["']/m) || [])[1];
  const auth = readJson(path.join(codexHome(), 'auth.json'));
  return (!provider || provider === 'openai') && auth && auth.tokens && typeof auth.tokens === 'object' ? 'official' : 'cpa';
}
const isOfficial = (simulateCpa) => detectMode() === 'official' && !simulateCpa;

class PortalError extends Error { constructor(code) { super(code); this.code = code; } }

async function portal(base, key, method, route, body) {
  let response;
  try {
    response = await fetch(String(base).replace(/\/+$/, '') + route, { method, headers: { authorization: 'Bearer ' + key, 'content-type': 'application/json' }, body: body && JSON.stringify(body), signal: AbortSignal.timeout(15000) });
  } catch (error) { log(route, error.cause || error.message); throw new PortalError('portal_unreachable'); }
  if (response.status === 401 || response.status === 403) throw new PortalError('unauthorized');
  if (response.status >= 500) throw new PortalError('portal_unreachable');
  if (!response.ok) throw new PortalError('sync_failed');
  try { return await response.json(); } catch { throw new PortalError('sync_failed'); }
}

/** Loads the scope from binding.json, or makes a new one: since = installedAt at the first configure, now for a renewal. */
function bind(renew) {
  const file = path.join(stateDir, 'binding.json');
  binding = renew ? null : readJson(file);
  if (!binding || !binding.scope) {
    const installed = Date.parse(config.installedAt);
    binding = { scope: crypto.randomUUID(), since: !renew && !isNaN(installed) ? new Date(installed).toISOString() : new Date().toISOString() };
    writeJson(file, binding);
  }
  ledger = readJson(ledgerFile()) || { scope: binding.scope, since: binding.since, records: [] };
}
const ledgerFile = () => path.join(stateDir, 'ledger-' + binding.scope + '.json');
const save = () => { if (ledger) writeJson(ledgerFile(), ledger); };

function rolloutFiles(folder) {
  let entries;
  try { entries = fs.readdirSync(folder, { withFileTypes: true }); } catch { return []; }
  return entries.flatMap((entry) => entry.isDirectory() ? rolloutFiles(path.join(folder, entry.name)) : /^rollout-.*\.jsonl$/.test(entry.name) ? [path.join(folder, entry.name)] : []);
}

function price(record, prices) {
  const p = prices && prices[record.model];
  if (!p) return 0;
  return round(((record.inputTokens - record.cachedInputTokens) * (p.input || 0) + record.cachedInputTokens * (p.cachedInput || 0) + record.outputTokens * (p.output || 0)) / 1e6);
}

/** Adds a record for each token_count line of the scope not seen before; seconds is the time since the file's previous line. */
function scan(prices) {
  const known = new Set(ledger.records.map((record) => record.id)), since = Date.parse(binding.since);
  for (const file of rolloutFiles(path.join(codexHome(), 'sessions'))) {
    let model = null, previous = null;
    fs.readFileSync(file, 'utf8').split('\n').forEach((text, index) => {
      let entry;
      try { entry = JSON.parse(text); } catch { return; }
      const at = Date.parse(entry.timestamp), payload = entry.payload || {};
      if (entry.type === 'turn_context' && payload.model) model = payload.model;
      const usage = entry.type === 'event_msg' && payload.type === 'token_count' && payload.info && payload.info.last_token_usage;
      const id = path.basename(file) + ':' + (index + 1);
      if (usage && at >= since && !known.has(id)) {
        const record = { id, model, at: entry.timestamp, inputTokens: usage.input_tokens || 0, cachedInputTokens: usage.cached_input_tokens || 0, outputTokens: usage.output_tokens || 0, synced: false, seconds: previous === null ? null : (at - previous) / 1000 };
        record.cost = price(record, prices);
        ledger.records.push(record);
        known.add(id);
      }
      if (!isNaN(at)) previous = at;
    });
  }
}

async function sync() {
  const pending = ledger.records.filter((record) => !record.synced);
  if (!pending.length) return false;
  await portal(config.baseUrl, config.apiKey, 'POST', '/api/official-usage', { scope: binding.scope, records: pending.map(({ id, model, at, inputTokens, cachedInputTokens, outputTokens, cost }) => ({ id, model, at, inputTokens, cachedInputTokens, outputTokens, cost })) });
  for (const record of pending) record.synced = true;
  return true;
}

function byModel(records) {
  const models = new Map();
  for (const record of records) {
    const sum = models.get(record.model) || { model: record.model, requests: 0, inputTokens: 0, cachedInputTokens: 0, outputTokens: 0, cost: 0 };
    sum.requests++; sum.inputTokens += record.inputTokens; sum.cachedInputTokens += record.cachedInputTokens; sum.outputTokens += record.outputTokens; sum.cost = round(sum.cost + record.cost);
    models.set(record.model, sum);
  }
  return [...models.values()];
}

/** The mean output speed of the scope's latest 20 records, leaving out those without elapsed time. */
function speed() {
  const rates = [...ledger.records].sort((a, b) => Date.parse(a.at) - Date.parse(b.at)).slice(-20).filter((record) => record.seconds > 0).map((record) => record.outputTokens / record.seconds);
  return { tps: rates.length ? round(rates.reduce((a, b) => a + b, 0) / rates.length) : null, samples: rates.length };
}

async function refresh() {
  if (!config) {
    send({ type: 'snapshot', data: { mode: detectMode(), status: 'unconfigured', collectorActive: false, budget: null, used: null, remaining: null, models: [], updatedAt: new Date().toISOString() } });
    return;
  }
  const official = isOfficial(config.simulateCpa), collecting = official && active;
  try {
    let usage = await portal(config.baseUrl, config.apiKey, 'GET', '/api/usage');
    if (collecting) {
      scan(usage.prices);
      try { if (await sync()) usage = await portal(config.baseUrl, config.apiKey, 'GET', '/api/usage'); } finally { save(); }
    }
    const budget = usage.budget == null ? null : Number(usage.budget), used = Number(usage.used) || 0;
    const data = { mode: official ? 'official' : 'cpa', status: 'running', collectorActive: collecting, budget, used, remaining: budget === null ? null : round(budget - used), models: usage.models || [], updatedAt: new Date().toISOString() };
    if (official) {
      data.local = { cost: round(ledger.records.reduce((sum, record) => sum + record.cost, 0)), records: ledger.records.length, pending: ledger.records.filter((record) => !record.synced).length };
      data.models = byModel(ledger.records);
    }
    send({ type: 'snapshot', data });
    if (official) send({ type: 'speed', data: speed() });
  } catch (error) {
    if (!(error instanceof PortalError)) log(error.stack);
    send({ type: 'error', errorCode: error instanceof PortalError ? error.code : 'sync_failed' });
  }
}

async function validate(message) {
  const official = isOfficial(message.simulateCpa);
  let ok = false;
  try {
    await portal(message.portalUrl, message.key, 'GET', '/api/usage');
    if (official) await portal(message.portalUrl, message.key, 'POST', '/api/official-usage', { scope: binding ? binding.scope : null, records: [] });
    ok = true;
  } catch (error) { log('validation failed:', error.code || error.message); }
  send({ type: 'validation', requestId: message.requestId, ok, official });
}

function shutdown() {
  queue.then(() => { save(); process.exit(0); });
}

async function handle(message) {
  switch (message.type) {
    case 'detect-mode': send({ type: 'detected-mode', mode: detectMode() }); break;
    case 'validate': await validate(message); break;
    case 'configure': case 'rebind':
      save();
      config = message.config || {};
      if (config.stateDir) stateDir = config.stateDir;
      active = !!config.active;
      bind(message.type === 'rebind' && message.confirmed === true);
      if (!interval) interval = setInterval(() => { queue = queue.then(refresh); }, 60000);
      await refresh();
      break;
    case 'active': active = !!message.active; await refresh(); break;
    case 'refresh': await refresh(); break;
    case 'shutdown': shutdown(); break;
    default: log('unknown message', message.type);
  }
}

const lines = readline.createInterface({ input: process.stdin });
lines.on('line', (line) => {
  if (!line.trim()) return;
  let message;
  try { message = JSON.parse(line); } catch { log('not JSON:', line); return; }
  queue = queue.then(() => handle(message)).catch((error) => log(error.stack));
});
lines.on('close', shutdown);
