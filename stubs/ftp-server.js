// Stand-in for the FTP server that holds the update projects: serves FOLDER on 127.0.0.1:PORT.
// Usage: node stubs/ftp-server.js FOLDER PORT
const FtpSrv = require('ftp-srv');
const bunyan = require('bunyan');
const [folder, port] = process.argv.slice(2);
const ftp = new FtpSrv({
    url: 'ftp://127.0.0.1:' + port,
    pasv_url: '127.0.0.1',
    log: bunyan.createLogger({ name: 'ftp', level: 'fatal' })
});
ftp.on('login', (data, resolve) => resolve({ root: folder }));
ftp.listen().then(() => console.log('ftp server on port ' + port));
