// Stand-in for the program's own local server: only the calls that MofangShell makes.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');

const port = Number(process.env.MOFANG_PORT || 17888);
const token = crypto.randomBytes(16).toString('hex');
const sessionFile = path.join(os.tmpdir(), 'mofang_' + port + '.session');
const page = path.join(__dirname, '..', 'public', 'index.html');

function send(res, status, type, body, done) {
  res.writeHead(status, { 'Content-Type': type });
  res.end(body, done);
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (req.method === 'GET' && url.pathname === '/api/health') return send(res, 200, 'application/json', '{"ok":true}');
  if (req.method === 'GET' && url.pathname === '/') return send(res, 200, 'text/html; charset=utf-8', fs.readFileSync(page));
  if (req.method !== 'POST' || url.pathname !== '/api/shutdown') return send(res, 404, 'text/plain', 'not found');
  if (url.searchParams.get('token') !== token) return send(res, 403, 'text/plain', 'forbidden');
  fs.rmSync(sessionFile, { force: true });
  send(res, 200, 'application/json', '{"ok":true}', () => process.exit(0));
});

server.listen(port, '127.0.0.1', () => fs.writeFileSync(sessionFile, JSON.stringify({ token })));
