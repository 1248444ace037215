// Stand-in for the unit's browser UI, a separate Node.js program that is not part of this code.
// The updater's NodeEnvironmentConfigurator starts <build>\Ixrinix-NodeJS\index.js with node before
// each server start and starts it again at once when it ends, so this stand-in only keeps running.
console.log('Browser UI stand-in running; the browser UI is not part of this build.');
setInterval(function () { }, 1 << 30);
