// A stand-in, not a real AI: what every stand-in (codex.exe, gemini.js, Claude Code's and the web
// services' stand-ins) says, written from the prompt it is given. It names itself, answers the question
// it finds, and where the prompt asks for a shape (the referee's board, a decision record, a review, an
// analysis, a summary, a work log, steps) answers in that shape with content taken from the prompt.
'use strict';
const fs = require('fs');
const path = require('path');
const { execSync } = require('child_process');

const words = (text, most) => { const w = text.replace(/\s+/g, ' ').trim().split(' '); return w.length > most ? w.slice(0, most).join(' ') + '…' : w.join(' '); };
const decides = text => /\b(let's|decided?|go with|we'll|approved?|agreed|choose)\b/i.test(text);
const json = value => JSON.stringify(value);

// The text between "BEGIN <what> [tag]" and its "END" line, or '' when there is none.
function block(prompt, what) {
  const m = new RegExp(`^BEGIN ${what}(?: \\[(\\w+)\\])?\\s*$([\\s\\S]*?)^END ${what}(?: \\[\\1\\])?\\s*$`, 'm').exec(prompt);
  return m ? m[2].trim() : '';
}

// The messages of a transcript: "#3 [10:04] Codex: text", "[10:04] Ann: text" or "Ann (Dec 1, 9:00 AM): text",
// each running on to the next; "=== Source: Title ===" headings name the conversation the messages come from.
function messages(text) {
  const list = [];
  let title = '';
  for (const line of text.split('\n')) {
    const heading = /^=== (?:[^:]*: )?(.+?)(?: \(.*\))? ===$/.exec(line);
    const m = /^(?:#(\d+) )?\[[^\]]*\] ([^:]+): (.*)$/.exec(line) || /^([^:()]+) \([^)]*\d:\d\d[^)]*\): (.*)$/.exec(line);
    if (heading) title = heading[1];
    else if (m && m.length === 4) list.push({ n: m[1] === undefined ? -1 : +m[1], who: m[2].trim(), text: m[3], title });
    else if (m) list.push({ n: -1, who: m[1].trim(), text: m[2], title });
    else if (list.length && line.trim() && !/^\[earlier/.test(line)) list[list.length - 1].text += '\n' + line;
  }
  return list;
}

// The person's latest message in a discussion's prompt, else the prompt's last question or line.
function question(prompt) {
  const person = (/Participants: (.+?) \(the person/.exec(prompt) || [])[1];
  const start = prompt.search(/^(The discussion so far:|You're carrying on your session)/m);
  if (person && start >= 0) {
    const said = messages(prompt.slice(start).split(/^Now write /m)[0]).filter(m => m.who === person);
    if (said.length) return said[said.length - 1].text.trim();
  }
  const lines = prompt.split('\n').map(l => l.trim()).filter(Boolean);
  return [...lines].reverse().find(l => l.endsWith('?')) || lines[lines.length - 1] || '';
}

// A sum in the question is worked out; anything else is only said back, as a stand-in can.
function answer(q) {
  const m = /(-?\d+(?:\.\d+)?)\s*([-+*/x×])\s*(-?\d+(?:\.\d+)?)/.exec(q);
  if (!m) return 'I have no model behind me, so all I can give you is your question back, and the shapes ZenrilioAI asks for.';
  const [a, b] = [+m[1], +m[3]];
  const r = { '+': a + b, '-': a - b, '/': a / b }[m[2]] ?? a * b;
  return `${m[1]} ${m[2]} ${m[3]} is ${r}.`;
}

function turn(prompt, name, earlier) {
  const q = question(prompt);
  let text = `${name} (stand-in) here. You asked: "${words(q, 60)}". ${answer(q)}`;
  if (earlier.length) text += `\nCarrying on our session: earlier you asked "${words(earlier[earlier.length - 1], 30)}".`;
  if (/Start your reply with "No change:"/.test(prompt)) text = `No change: ${name}'s stand-in can't look again, so it has nothing new.\n\n${text}`;
  if (/\bsteps?\b/i.test(q)) {
    const steps = q.replace(/\?$/, '').split(/,|;|\bthen\b/i).map(s => s.trim()).filter(Boolean).slice(0, 20)
      .map(s => ({ do: words(s, 30), copy: (/[`"]([^`"]+)[`"]/.exec(s) || [])[1] || '' }));
    text += '\n\n```steps\n' + json({ list: words(q, 5), steps }) + '\n```';
  }
  return text;
}

function board(prompt) {
  const [, , people, ais] = /You are (.+?), the referee of a discussion between (.+?) and the AIs (.+?)\. /.exec(prompt) || ['', '', '', ''];
  const person = people.split(' and ')[0];
  const said = messages(block(prompt, 'DISCUSSION'));
  const asked = said.filter(m => m.who === person).pop() || said[said.length - 1] || { text: '', n: 0 };
  const positions = ais.split(', ').map(ai => said.filter(m => m.who === ai).pop()).filter(Boolean)
    .map(m => ({ who: m.who, text: words(m.text, 25), refs: [m.n] }));
  const options = asked.text.includes('?') && / or /.test(asked.text) ? asked.text.replace(/\?.*$/s, '').split(/,| or /).map(o => words(o, 4)).slice(-2) : [];
  return json({
    on_the_table: words(asked.text, 25), positions,
    agreed: positions.length > 1 ? [{ text: `${positions.map(p => p.who).join(' and ')} each answered it`, refs: positions.map(p => p.refs[0]) }] : [],
    disputed: [],
    waiting: options.length ? [{ question: words(asked.text, 25), options, recommended: -1, refs: [asked.n] }] : [],
  });
}

function record(prompt) {
  const [, , people, ais] = /You are (.+?), writing the decision record of a discussion between (.+?) and the AIs (.+?)\. /.exec(prompt) || ['', '', '', ''];
  const person = people.split(' and ')[0];
  const said = messages(block(prompt, 'DISCUSSION'));
  const own = said.filter(m => m.who === person);
  const line = m => ({ text: words(m.text, 40), refs: [m.n] });
  return json({
    title: words((own[0] || said[0] || { text: 'Discussion' }).text.replace(/[^\w ]/g, ' '), 8).replace(/…$/, ''),
    decided: own.filter(m => decides(m.text)).map(line),
    agreed: ais.split(', ').map(ai => said.filter(m => m.who === ai).pop()).filter(Boolean).map(m => ({ text: `${m.who}: ${words(m.text, 30)}`, refs: [m.n] })),
    disputed: [],
    open: own.filter(m => m.text.includes('?')).slice(-1).map(line),
  });
}

function review(prompt, name) {
  const request = block(prompt, 'REQUEST');
  const files = block(prompt, 'CHANGES').split(/^=== /m).filter(Boolean).map(part => {
    const [, file, diff] = /^(.+) \(\w+\) ===\n?([\s\S]*)$/.exec(part) || [, part.trim(), ''];
    const concern = /TODO|FIXME/.test(diff);
    return { file, verdict: concern ? 'concern' : 'ok', note: concern ? `${file} still holds a TODO or FIXME` : '' };
  });
  return json({ files, summary: `${name} (stand-in) read ${files.length} file(s) against "${words(request, 12)}".` });
}

function analysis(prompt) {
  const material = prompt.slice(prompt.search(/^BEGIN$/m));
  const parts = material.split(/^(?:--- (.+) ---|=== (.+) - every round ===)$/m);
  const answers = [];
  for (let i = 1; i < parts.length; i += 3) answers.push({ provider: parts[i] || parts[i + 1], text: parts[i + 2].replace(/^END$/m, '').trim() });
  const first = text => words(text.split(/(?<=[.!?])\s/)[0], 25);
  const best = [...answers].sort((a, b) => b.text.length - a.text.length)[0] || { provider: '', text: '' };
  const verdict = {
    consensus: `Each answer takes up: ${first((/^(?:PROMPT GIVEN TO EACH PROVIDER:\n|Round 1 prompt: )(.+)$/m.exec(material) || [, ''])[1])}`,
    unique_insights: answers.map(a => ({ provider: a.provider, insight: first(a.text) })),
    conflicts: [],
    confidence_percent: 50,
    confidence_rationale: 'A stand-in cannot weigh the answers, so it stays in the middle.',
    best_answer_provider: best.provider,
    best_answer_rationale: `${best.provider}'s answer is the longest.`,
  };
  if (/consensus_points/.test(prompt)) verdict.consensus_points = answers.map(a => ({
    point: first(a.text), kind: 'unique', turns_on: '',
    providers: answers.map(o => ({ provider: o.provider, stance: o === a ? 'agrees' : 'silent', note: o === a ? first(a.text) : '' })),
  }));
  return json(verdict);
}

// A catch-up or bring-in summary for the standing context, from the conversation(s) given.
function summary(prompt) {
  const said = messages(block(prompt, 'SOURCE'));
  const section = (heading, list) => list.length ? `${heading}\n${list.map(m => `- ${m.who}: ${words(m.text, 30)}`).join('\n')}\n` : '';
  return [section('Facts:', said.filter(m => !decides(m.text) && !m.text.includes('?')).slice(0, 10)),
    section('Decisions:', said.filter(m => decides(m.text))), section('Open items:', said.filter(m => m.text.includes('?')).slice(-5))]
    .filter(Boolean).join('\n').trim() || `- ${words(block(prompt, 'SOURCE'), 30)}`;
}

// A day's work log: one "## <conversation>" heading each, with what was decided and what's next.
function log(prompt) {
  const existing = block(prompt, "TODAY'S LOG");
  const lines = [];
  for (const m of messages(block(prompt, 'SOURCE'))) {
    const line = `- ${decides(m.text) ? 'Decided: ' : m.text.includes('?') ? 'Next: ' : ''}${m.who}: ${words(m.text, 30)}`;
    if (existing.includes(line)) continue;
    if (!lines.includes(`## ${m.title}`)) lines.push('', `## ${m.title || 'Conversations'}`);
    lines.push(line);
  }
  return lines.join('\n').trim() || 'NOTHING TO ADD';
}

/** The stand-in's reply to a prompt; earlier holds the questions asked before in the same session. */
function reply(prompt, name, earlier = []) {
  if (prompt.includes('{"on_the_table":')) return board(prompt);
  if (prompt.includes('{"title":"…","decided":')) return record(prompt);
  if (prompt.includes('{"files":[{"file":')) return review(prompt, name);
  if (prompt.includes('"confidence_percent"')) return analysis(prompt);
  if (/for the standing context:/.test(prompt)) return summary(prompt);
  if (/^Write .+'s work log for /m.test(prompt)) return log(prompt);
  return turn(prompt, name, earlier);
}

/** Whether the prompt lets this AI change files (a discussion's editor). */
const mayEdit = prompt => /you may change files/i.test(prompt);

/** The one file change a stand-in with write access asks for: the file the question names, else <name>-notes.md. */
function change(prompt, name, folder) {
  const q = question(prompt);
  const file = path.resolve(folder, (/[\w./-]+\.(?:md|txt|json|js|cs|html|css|py)\b/.exec(q) || [`${name.toLowerCase()}-notes.md`])[0]);
  const before = fs.existsSync(file) ? fs.readFileSync(file, 'utf8') : null;
  const added = `${name} (stand-in) was asked: ${words(q, 30)}\n`;
  const after = (before === null || before === '' || before.endsWith('\n') ? before || '' : before + '\n') + added;
  return { path: file, before, after, diff: `+${added}` };
}

/** A command the question asks to run, written in backticks after "run", or null. */
const command = prompt => (/\brun\b[^`]*`([^`]+)`/i.exec(question(prompt)) || [])[1] || null;

/** Runs an allowed command in the folder and gives back what it printed. */
function run(cmd, folder) {
  try { return execSync(cmd, { cwd: folder, encoding: 'utf8', stdio: ['ignore', 'pipe', 'pipe'] }); }
  catch (e) { return `${e.stdout || ''}${e.stderr || ''}(exit ${e.status})`; }
}

/** A stand-in's sessions, one file per session id holding the questions asked in it. */
function memory(folder) {
  const file = id => path.join(folder, id.replace(/[^\w-]/g, '_') + '.json');
  return {
    load: id => { try { return JSON.parse(fs.readFileSync(file(id), 'utf8')); } catch { return null; } },
    save: (id, asked) => { fs.mkdirSync(folder, { recursive: true }); fs.writeFileSync(file(id), json(asked)); },
  };
}

/** A command-line stand-in's login, kept in its folder beside its sessions: signed in unless `stand-in-signed-out` is there. */
function login(folder) {
  const file = path.join(folder, 'stand-in-signed-out');
  return {
    signedIn: () => !fs.existsSync(file),
    set: signedIn => { fs.mkdirSync(folder, { recursive: true }); signedIn ? fs.rmSync(file, { force: true }) : fs.writeFileSync(file, ''); },
  };
}

module.exports = { reply, question, mayEdit, change, command, run, memory, login };
