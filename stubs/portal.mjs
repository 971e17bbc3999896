// Stand-in for the Portal server, which can't be had here: a small working replacement, not the
// real thing. HTTPS on 127.0.0.1, with a self-signed certificate for localhost that openssl makes
// at the first start. It serves the contract's three routes from a JSON data file (keys with their
// budget and their own per-model token usage, and the price table), keeps the official records it
// receives in memory and computes every figure from what it holds.
// Usage: node stubs/portal.mjs <port, 0 for any> <data.json> [certificate folder]
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import https from 'node:https';
import { execFileSync } from 'node:child_process';

const [port, dataFile, certFolder = path.join(os.tmpdir(), 'codex-portal-stub')] = process.argv.slice(2);
const data = JSON.parse(fs.readFileSync(dataFile, 'utf8'));
const received = new Map(); // key -> Map(id -> record)
const cert = path.join(certFolder, 'cert.pem'), keyFile = path.join(certFolder, 'key.pem');
if (!fs.existsSync(cert)) {
  fs.mkdirSync(certFolder, { recursive: true });
  execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=localhost', '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1', '-keyout', keyFile, '-out', cert], { stdio: 'ignore' });
}

const cost = (usage) => {
  const p = data.prices[usage.model] || {};
  return ((usage.inputTokens - usage.cachedInputTokens) * (p.input || 0) + usage.cachedInputTokens * (p.cachedInput || 0) + usage.outputTokens * (p.output || 0)) / 1e6;
};

function usageOf(key) {
  const models = new Map();
  const add = (model, requests, inputTokens, cachedInputTokens, outputTokens, amount) => {
    const sum = models.get(model) || { model, requests: 0, inputTokens: 0, cachedInputTokens: 0, outputTokens: 0, cost: 0 };
    sum.requests += requests; sum.inputTokens += inputTokens; sum.cachedInputTokens += cachedInputTokens; sum.outputTokens += outputTokens; sum.cost += amount;
    models.set(model, sum);
  };
  for (const usage of data.keys[key].usage || []) add(usage.model, usage.requests, usage.inputTokens, usage.cachedInputTokens, usage.outputTokens, cost(usage));
  for (const record of (received.get(key) || new Map()).values()) add(record.model, 1, record.inputTokens, record.cachedInputTokens, record.outputTokens, Number(record.cost) || 0);
  const list = [...models.values()];
  return { budget: data.keys[key].budget ?? null, used: list.reduce((total, model) => total + model.cost, 0), models: list, prices: data.prices };
}

https.createServer({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(cert) }, (request, response) => {
  const reply = (status, body, type = 'application/json') => { response.writeHead(status, { 'content-type': type }); response.end(type === 'application/json' ? JSON.stringify(body) : body); };
  const route = new URL(request.url, 'https://localhost').pathname.replace(/^.*?(?=\/(api|portal))/, '');
  if (request.method === 'GET' && route === '/portal') return reply(200, '<!doctype html><title>Portal</title><h1>Portal</h1><p>Portal stand-in</p>', 'text/html; charset=utf-8');
  const key = (request.headers.authorization || '').replace(/^Bearer /, '');
  if (!data.keys[key]) return reply(401, { error: 'unknown key' });
  if (request.method === 'GET' && route === '/api/usage') return reply(200, usageOf(key));
  if (request.method !== 'POST' || route !== '/api/official-usage') return reply(404, { error: 'not found' });
  let body = '';
  request.on('data', (chunk) => { body += chunk; });
  request.on('end', () => {
    let records;
    try { records = JSON.parse(body).records; } catch { return reply(400, { error: 'bad JSON' }); }
    if (!Array.isArray(records)) return reply(400, { error: 'records missing' });
    const held = received.get(key) || new Map();
    received.set(key, held);
    let accepted = 0;
    for (const record of records) if (record && record.id && !held.has(record.id)) { held.set(record.id, record); accepted++; }
    reply(200, { accepted });
  });
}).listen(Number(port), '127.0.0.1', function () { console.log('Portal stand-in listening on https://localhost:' + this.address().port + ' (certificate ' + cert + ')'); });
