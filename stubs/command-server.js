// Stand-in for the command server: sends each line typed on stdin to every client as a "message" event.
// Usage: node stubs/command-server.js PORT
const { Server } = require('socket.io');
const readline = require('readline');
const io = new Server(Number(process.argv[2]));
io.on('connection', (socket) => console.log('connected ' + socket.id));
readline.createInterface({ input: process.stdin }).on('line', (line) => io.emit('message', line));
console.log('command server on port ' + process.argv[2]);
