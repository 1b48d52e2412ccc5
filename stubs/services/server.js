// A stand-in, not the vendors' services: one plain HTTP server on this machine that answers, under
// /<vendor host>/<path>, what ZenrilioAI asks of xAI, Perplexity, Mistral, DeepSeek and Google's Gemini API
// (key checks, chat completions, Responses, generateContent, plain and streamed), of its free taste (the
// three taste models, what's left of a PC's allowance, the weekly licence-key check, which it always
// refuses) and of its website (the content update, served with a signature that doesn't verify, so the
// program must refuse it). There is no model behind it: replies are written from the prompt by
// stubs/bin/lib/reply.js, as the command-line stand-ins write theirs.
//
//   node stubs/services/server.js [--port 8787] [--keys key1,key2]   (or PORT=…, STAND_IN_KEYS=…)
//
// The program reaches it when ZENRILIOAI_SERVICES names its address (e.g. http://127.0.0.1:8787).
// A key is accepted when it is one of the keys given; the taste counts per PC fingerprint, in memory.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { reply } = require('../bin/lib/reply');

const arg = name => { const i = process.argv.indexOf('--' + name); return i > 0 ? process.argv[i + 1] : undefined; };
const port = +(arg('port') ?? process.env.PORT ?? 8787);
const keys = new Set((arg('keys') ?? process.env.STAND_IN_KEYS ?? '').split(',').map(k => k.trim()).filter(Boolean));

// The taste's allowances, as ZenrilioTaste.Discussions and .Replies give them.
const TASTE_DISCUSSIONS = 3, TASTE_REPLIES = 60;
const seats = new Map();   // fingerprint -> { discussions: Set, replies }

// The names the vendors' models answer under, by the host they are reached at.
const names = { 'api.x.ai': 'Grok', 'api.perplexity.ai': 'Perplexity', 'api.mistral.ai': 'Mistral', 'api.deepseek.com': 'DeepSeek',
                'generativelanguage.googleapis.com': 'Gemini' };
const tasteNames = { gpt: 'GPT', gemini: 'Gemini', mistral: 'Mistral' };

const tokens = text => Math.max(1, Math.ceil(text.length / 4));

function send(res, status, body, type = 'application/json') {
  res.writeHead(status, { 'Content-Type': type });
  res.end(typeof body === 'string' || Buffer.isBuffer(body) ? body : JSON.stringify(body));
}

function events(res) {
  res.writeHead(200, { 'Content-Type': 'text/event-stream', 'Cache-Control': 'no-cache' });
  return (data, event) => res.write((event ? `event: ${event}\n` : '') + `data: ${typeof data === 'string' ? data : JSON.stringify(data)}\n\n`);
}

// The answer in a few pieces, as a stream sends it.
const pieces = text => text.match(/[\s\S]{1,40}/g) || [''];

const bearer = req => (/^Bearer\s+(.+)$/i.exec(req.headers.authorization || '') || [])[1]?.trim();
const openAiRefusal = { error: { message: 'Incorrect API key provided.', type: 'invalid_request_error', code: 'invalid_api_key' } };

// The text of a chat message's or a Responses input's content: a string, or pieces each with a text.
const text = content => typeof content === 'string' ? content
  : Array.isArray(content) ? content.map(p => typeof p === 'string' ? p : p.text ?? text(p.content)).filter(Boolean).join('\n') : '';

// --- chat completions (Mistral, DeepSeek, the taste) ---

function chat(req, res, body, name) {
  const prompt = text((body.messages || []).filter(m => m.role === 'user').map(m => m.content).pop());
  const answer = reply(prompt, name);
  const usage = { prompt_tokens: tokens(prompt), completion_tokens: tokens(answer), total_tokens: tokens(prompt) + tokens(answer) };
  const id = 'chatcmpl-' + crypto.randomBytes(6).toString('hex'), created = Math.floor(Date.now() / 1000), model = body.model;
  if (!body.stream) {
    return send(res, 200, { id, object: 'chat.completion', created, model,
      choices: [{ index: 0, message: { role: 'assistant', content: answer }, finish_reason: 'stop' }], usage });
  }
  const write = events(res);
  const chunk = (delta, finish, extra) => write({ id, object: 'chat.completion.chunk', created, model,
    choices: [{ index: 0, delta, finish_reason: finish }], ...extra });
  chunk({ role: 'assistant', content: '' }, null);
  for (const p of pieces(answer)) chunk({ content: p }, null);
  // Asked for usage (stream_options), it comes in a chunk of its own, as OpenAI and DeepSeek send it;
  // otherwise on the last chunk, as Mistral sends it.
  if (body.stream_options?.include_usage) {
    chunk({}, 'stop');
    write({ id, object: 'chat.completion.chunk', created, model, choices: [], usage });
  } else chunk({}, 'stop', { usage });
  write('[DONE]');
  res.end();
}

// --- the Responses API (xAI, Perplexity) ---

function responses(req, res, body, name) {
  const input = typeof body.input === 'string' ? body.input
    : text((body.input || []).filter(m => (m.role ?? 'user') === 'user').map(m => m.content ?? m.text).pop());
  const answer = reply(input, name);
  const id = 'resp_' + crypto.randomBytes(6).toString('hex'), created_at = Math.floor(Date.now() / 1000);
  const message = { type: 'message', id: 'msg_' + id.slice(5), status: 'completed', role: 'assistant',
                    content: [{ type: 'output_text', text: answer, annotations: [] }] };
  const usage = { input_tokens: tokens(input), output_tokens: tokens(answer), total_tokens: tokens(input) + tokens(answer) };
  const response = status => ({ id, object: 'response', created_at, status, model: body.model,
                                output: status === 'completed' ? [message] : [], usage: status === 'completed' ? usage : null });
  if (!body.stream) return send(res, 200, response('completed'));
  const write = events(res);
  let n = 0;
  const event = (type, data) => write({ type, sequence_number: n++, ...data }, type);
  event('response.created', { response: response('in_progress') });
  event('response.output_item.added', { output_index: 0, item: { ...message, status: 'in_progress', content: [] } });
  event('response.content_part.added', { output_index: 0, content_index: 0, item_id: message.id, part: { type: 'output_text', text: '', annotations: [] } });
  for (const p of pieces(answer)) event('response.output_text.delta', { output_index: 0, content_index: 0, item_id: message.id, delta: p });
  event('response.output_text.done', { output_index: 0, content_index: 0, item_id: message.id, text: answer });
  event('response.output_item.done', { output_index: 0, item: message });
  event('response.completed', { response: response('completed') });
  res.end();
}

// --- Google's Gemini API ---

function gemini(req, res, url, body) {
  const key = req.headers['x-goog-api-key'];
  if (!keys.has(key)) {
    return send(res, 400, { error: { code: 400, message: 'API key not valid. Please pass a valid API key.', status: 'INVALID_ARGUMENT',
      details: [{ '@type': 'type.googleapis.com/google.rpc.ErrorInfo', reason: 'API_KEY_INVALID', domain: 'googleapis.com' }] } });
  }
  if (req.method === 'GET' && url.pathname === '/v1beta/models') {
    return send(res, 200, { models: [{ name: 'models/gemini-flash-latest', displayName: 'Gemini Flash Latest',
      supportedGenerationMethods: ['generateContent', 'streamGenerateContent'] }], nextPageToken: 'stand-in' });
  }
  const m = /^\/v1beta\/models\/([^:/]+):(generateContent|streamGenerateContent)$/.exec(url.pathname);
  if (req.method !== 'POST' || !m) return notFound(res);
  const parts = (body.contents || []).filter(c => c.role !== 'model').pop()?.parts || [];
  const prompt = parts.map(p => p.text).filter(Boolean).join('\n');
  const answer = reply(prompt, 'Gemini');
  const usageMetadata = { promptTokenCount: tokens(prompt), candidatesTokenCount: tokens(answer), totalTokenCount: tokens(prompt) + tokens(answer) };
  const piece = (t, finish) => ({ candidates: [{ content: { role: 'model', parts: [{ text: t }] }, ...(finish ? { finishReason: 'STOP' } : {}), index: 0 }],
                                   usageMetadata, modelVersion: m[1] });
  if (m[2] === 'generateContent') return send(res, 200, piece(answer, true));
  const write = events(res), all = pieces(answer);
  all.forEach((p, i) => write(piece(p, i === all.length - 1)));
  res.end();
}

// --- the free taste ---

function seat(fingerprint) {
  if (!seats.has(fingerprint)) seats.set(fingerprint, { discussions: new Set(), replies: 0 });
  return seats.get(fingerprint);
}

// A discussion is known by the first message of the transcript its prompts carry, else by the question.
function discussion(prompt) {
  const after = prompt.split(/^The discussion so far:\s*$/m)[1];
  const first = after && (/^\[[^\]]*\] [^:]+: .*$/m.exec(after) || [])[0];
  return crypto.createHash('sha256').update(first || prompt.trim()).digest('hex');
}

function taste(req, res, rest, body) {
  const fingerprint = bearer(req);
  if (rest === '/zenrilio-key-check') {
    // The licence-key check always refuses: the program reads a refusal as no answer, and keeps what it had.
    return send(res, 403, { error: 'This stand-in checks no licence keys.' });
  }
  if (!fingerprint) return send(res, 401, { error: { message: 'No PC fingerprint.' } });
  const s = seat(fingerprint);
  if (rest === '/zenrilio-taste' && req.method === 'GET') {
    return send(res, 200, { left: Math.max(0, TASTE_REPLIES - s.replies), discussions: Math.max(0, TASTE_DISCUSSIONS - s.discussions.size) });
  }
  const m = /^\/zenrilio-taste\/(gpt|gemini|mistral)$/.exec(rest);
  if (req.method !== 'POST' || !m) return notFound(res);
  const prompt = text((body.messages || []).filter(x => x.role === 'user').map(x => x.content).pop());
  const id = discussion(prompt);
  // A used-up allowance is refused as too many requests; the program says so in its own words.
  const over = s.replies >= TASTE_REPLIES ? `That's the ${TASTE_REPLIES} free taste replies for this PC.`
    : !s.discussions.has(id) && s.discussions.size >= TASTE_DISCUSSIONS ? `That's the ${TASTE_DISCUSSIONS} free taste discussions for this PC.` : null;
  if (over) return send(res, 429, { error: { message: over } });
  s.discussions.add(id);
  s.replies++;
  chat(req, res, body, tasteNames[m[1]]);
}

// --- the website's signed content update ---

function content(res, sig) {
  const built = JSON.parse(fs.readFileSync(path.join(__dirname, '..', '..', '002_IxteVia', 'src', 'content.json'), 'utf8'));
  const bytes = Buffer.from(JSON.stringify({ ...built, version: built.version + 1 }, null, 2));
  // Signature-shaped (64 bytes, as r||s) but made by no key: the program must refuse the update.
  if (sig) return send(res, 200, crypto.createHash('sha512').update(bytes).digest('base64'), 'text/plain');
  send(res, 200, bytes);
}

function notFound(res) { send(res, 404, { error: { message: 'The stand-in has nothing at this address.' } }); }

const server = http.createServer((req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', () => {
    let body = {};
    try { if (chunks.length) body = JSON.parse(Buffer.concat(chunks).toString('utf8')); } catch { return send(res, 400, { error: { message: 'That body is not JSON.' } }); }
    const url = new URL(req.url, 'http://stand-in');
    const [, host, rest] = /^\/([^/]+)(\/.*)?$/.exec(url.pathname) || [];
    const inner = new URL((rest || '/') + url.search, 'http://stand-in');
    try {
      if (host === 'generativelanguage.googleapis.com') return gemini(req, res, inner, body);
      if (host === 'taste.example' && inner.pathname.startsWith('/functions/v1/')) return taste(req, res, inner.pathname.slice('/functions/v1'.length), body);
      if (host === 'symposium.example' && req.method === 'GET' && inner.pathname === '/updates/content.json') return content(res, false);
      if (host === 'symposium.example' && req.method === 'GET' && inner.pathname === '/updates/content.json.sig') return content(res, true);
      if (!names[host]) return notFound(res);
      if (!keys.has(bearer(req))) return send(res, 401, openAiRefusal);
      if (req.method === 'GET' && /\/models$/.test(inner.pathname)) {
        return send(res, 200, { object: 'list', data: [{ id: 'stand-in', object: 'model', owned_by: names[host] }] });
      }
      if (req.method === 'POST' && /\/chat\/completions$/.test(inner.pathname)) return chat(req, res, body, names[host]);
      if (req.method === 'POST' && /\/responses$/.test(inner.pathname)) return responses(req, res, body, names[host]);
      notFound(res);
    } catch (e) {
      if (!res.headersSent) send(res, 500, { error: { message: String(e && e.message || e) } });
      else res.end();
    }
  });
});

server.listen(port, '127.0.0.1', () => {
  console.log(`ZenrilioAI services stand-in at http://127.0.0.1:${server.address().port}`);
});
