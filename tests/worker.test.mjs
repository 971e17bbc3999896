// Tests of the worker, run as the app runs it (a child process fed JSON lines) against the Portal
// stand-in and a temporary CODEX_HOME.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { spawn } from 'node:child_process';
import readline from 'node:readline';

const root = path.resolve(import.meta.dirname, '..');
const temp = fs.mkdtempSync(path.join(os.tmpdir(), 'worker-test-'));
const key = 'sk-sample-portal-key';
let portal, base;
const children = [];

before(async () => {
  portal = spawn('node', [path.join(root, 'stubs/portal.mjs'), '0', path.join(root, 'stubs/portal-data.json'), path.join(temp, 'cert')]);
  const [line] = await new Promise((resolve) => readline.createInterface({ input: portal.stdout }).once('line', (l) => resolve([l])));
  base = 'https://localhost:' + line.match(/:(\d+)/)[1];
});
after(() => [portal, ...children].forEach((child) => child.kill()));

function codexHome(official, lines = []) {
  const home = fs.mkdtempSync(path.join(temp, 'codex-'));
  fs.writeFileSync(path.join(home, 'config.toml'), official ? 'model = "gpt-5"\n[model_providers.cpa]\nname = "x"\n' : 'model_provider = "cpa"\n');
  fs.writeFileSync(path.join(home, 'auth.json'), JSON.stringify({ tokens: { access_token: 'x' } }));
  fs.mkdirSync(path.join(home, 'sessions/2026/12/01'), { recursive: true });
  fs.writeFileSync(path.join(home, 'sessions/2026/12/01/rollout-1.jsonl'), lines.map((l) => JSON.stringify(l)).join('\n'));
  return home;
}

const sessionLines = [
  { timestamp: '2026-12-01T10:00:00Z', type: 'turn_context', payload: { model: 'gpt-5' } },
  { timestamp: '2026-12-01T10:00:04Z', type: 'event_msg', payload: { type: 'token_count', info: { last_token_usage: { input_tokens: 1000, cached_input_tokens: 200, output_tokens: 100 } } } },
  { timestamp: '2026-12-01T10:00:05Z', type: 'event_msg', payload: { type: 'token_count', info: null } },
  { timestamp: '2026-12-01T10:00:07Z', type: 'event_msg', payload: { type: 'token_count', info: { last_token_usage: { input_tokens: 2000, cached_input_tokens: 0, output_tokens: 300 } } } },
  { timestamp: '2020-01-01T00:00:00Z', type: 'event_msg', payload: { type: 'token_count', info: { last_token_usage: { input_tokens: 9, cached_input_tokens: 0, output_tokens: 9 } } } },
];

function worker(home, stateDir = fs.mkdtempSync(path.join(temp, 'state-'))) {
  const child = spawn('node', [path.join(root, 'src/official-worker.mjs'), '--state-dir', stateDir], { env: { ...process.env, CODEX_HOME: home, NODE_EXTRA_CA_CERTS: path.join(temp, 'cert/cert.pem') } });
  children.push(child);
  const waiting = [], messages = [];
  readline.createInterface({ input: child.stdout }).on('line', (line) => { messages.push(JSON.parse(line)); waiting.splice(0).forEach((wake) => wake()); });
  const next = async (type) => { for (;;) { const i = messages.findIndex((m) => m.type === type); if (i >= 0) return messages.splice(i, 1)[0]; await new Promise((wake) => waiting.push(wake)); } };
  const ask = (message, type) => { child.stdin.write(JSON.stringify(message) + '\n'); return next(type); };
  const config = (extra) => ({ baseUrl: base, apiKey: key, stateDir, installedAt: '2026-11-01T00:00:00Z', simulateCpa: false, active: true, ...extra });
  return { stateDir, ask, next, config };
}

test('detect-mode answers official and cpa from the two kinds of config', async () => {
  for (const official of [true, false]) {
    const w = worker(codexHome(official));
    assert.equal((await w.ask({ type: 'detect-mode', portalUrl: base }, 'detected-mode')).mode, official ? 'official' : 'cpa');
  }
});

test('validate answers ok for a good key, not ok for a bad one, echoing requestId', async () => {
  const w = worker(codexHome(true));
  assert.deepEqual(await w.ask({ type: 'validate', requestId: 'a', portalUrl: base, key, simulateCpa: false }, 'validation'), { type: 'validation', requestId: 'a', ok: true, official: true });
  assert.deepEqual(await w.ask({ type: 'validate', requestId: 'b', portalUrl: base, key: 'wrong', simulateCpa: true }, 'validation'), { type: 'validation', requestId: 'b', ok: false, official: false });
});

test('official mode prices the scope\'s token counts, posts them once and gives their mean TPS', async () => {
  const w = worker(codexHome(true, sessionLines));
  const before = (await w.ask({ type: 'configure', confirmed: false, config: w.config({ active: false }) }, 'snapshot')).data;
  assert.equal(before.collectorActive, false);
  assert.equal(before.local.records, 0);
  await w.next('speed');
  const { data } = await w.ask({ type: 'active', active: true }, 'snapshot');
  assert.equal(data.collectorActive, true);
  assert.deepEqual(data.local, { cost: 0.007525, records: 2, pending: 0 });
  assert.deepEqual(data.models, [{ model: 'gpt-5', requests: 2, inputTokens: 3000, cachedInputTokens: 200, outputTokens: 400, cost: 0.007525 }]);
  assert.equal(Math.round((data.used - before.used) * 1e6), 7525);
  assert.deepEqual((await w.next('speed')).data, { tps: 87.5, samples: 2 });
  const again = (await w.ask({ type: 'refresh' }, 'snapshot')).data;
  assert.equal(again.used, data.used);
  assert.equal(again.local.records, 2);
});

test('a confirmed rebind starts an empty scope and leaves the old ledger as it was', async () => {
  const w = worker(codexHome(true, sessionLines));
  await w.ask({ type: 'configure', confirmed: false, config: w.config() }, 'snapshot');
  const [old] = fs.readdirSync(w.stateDir).filter((f) => f.startsWith('ledger-'));
  const oldText = fs.readFileSync(path.join(w.stateDir, old), 'utf8');
  const { data } = await w.ask({ type: 'rebind', confirmed: true, config: w.config() }, 'snapshot');
  assert.deepEqual(data.local, { cost: 0, records: 0, pending: 0 });
  assert.equal(fs.readFileSync(path.join(w.stateDir, old), 'utf8'), oldText);
  assert.equal(fs.readdirSync(w.stateDir).filter((f) => f.startsWith('ledger-')).length, 2);
});

test('cpa mode reads no logs and shows the Portal\'s models', async () => {
  const w = worker(codexHome(false, sessionLines));
  const { data } = await w.ask({ type: 'configure', confirmed: false, config: w.config() }, 'snapshot');
  assert.equal(data.mode, 'cpa');
  assert.equal(data.collectorActive, false);
  assert.equal(data.local, undefined);
  assert.ok(data.models.some((m) => m.model === 'gpt-5-codex'));
  assert.equal(data.remaining, 50 - data.used);
});

test('an unreachable Portal gives an error message', async () => {
  const w = worker(codexHome(true));
  assert.equal((await w.ask({ type: 'configure', confirmed: false, config: w.config({ baseUrl: 'https://127.0.0.1:9' }) }, 'error')).errorCode, 'portal_unreachable');
});
