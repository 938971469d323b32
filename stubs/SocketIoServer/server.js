// Stand-in for the cloud console's socket.io push channel, the host that 007 IOSocketWrapper
// (SocketIoClientDotNet 1.0.5) connects to. It runs on the npm package socket.io 1.7.x, whose
// protocol that client speaks, listens on 127.0.0.1 and:
//  - refuses a connection without an "Authorization: Bearer <token>" header; with --console URL
//    the token must also be accepted by the console stand-in (GET URL/api/v1/account answers 200);
//  - sends every event it receives straight back to the sender, same name, same arguments.
// Start: node server.js --port N [--console http://127.0.0.1:M]
'use strict';

const http = require('http');

function arg(name) {
    const i = process.argv.indexOf(name);
    return i > 0 ? process.argv[i + 1] : undefined;
}

const port = parseInt(arg('--port'), 10);
const consoleUrl = arg('--console');

function checkToken(authorization, done) {
    const match = /^Bearer (\S+)$/.exec(authorization || '');
    if (!match) {
        return done(false);
    }
    if (!consoleUrl) {
        return done(true);
    }
    http.get(consoleUrl.replace(/\/$/, '') + '/api/v1/account', { headers: { Authorization: authorization } }, res => {
        res.resume();
        done(res.statusCode === 200);
    }).on('error', () => done(false));
}

const server = http.createServer();
const io = require('socket.io')(server);

io.use((socket, next) => {
    checkToken(socket.request.headers.authorization, ok => next(ok ? null : new Error('unauthorized')));
});

io.on('connection', socket => {
    const onevent = socket.onevent;
    socket.onevent = function (packet) {
        onevent.call(this, packet);
        socket.emit.apply(socket, packet.data);
    };
});

server.listen(port, '127.0.0.1', () => console.log('listening on ' + port));
