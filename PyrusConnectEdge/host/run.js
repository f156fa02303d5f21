// Reads JSON arrays [method, ...args] from standard input, one a line, calls the facade method for
// each in turn and prints one line per call: the result or the error text.
const path = require('path');
const readline = require('readline');
const edge = require('edge-js');

const assemblyFile = path.resolve(process.env.PYRUS_FACADE_DLL ||
    path.join(__dirname, '..', 'bin', 'Release', 'net10.0', 'PyrusConnectEdge.dll'));
const methods = {};
for (const methodName of ['Name', 'Version', 'Get', 'Post', 'Put', 'Delete', 'Config']) {
    methods[methodName] = edge.func({ assemblyFile, typeName: 'com.mireto.pyrusconnect.edge.Facade', methodName });
}

function call(line) {
    return new Promise((resolve, reject) => {
        const [name, ...args] = JSON.parse(line);
        if (!methods[name]) throw new Error('unknown method ' + name);
        methods[name](args.length === 1 ? args[0] : args, (error, result) => error ? reject(error) : resolve(result));
    });
}

(async () => {
    for await (const line of readline.createInterface({ input: process.stdin, crlfDelay: Infinity })) {
        if (!line.trim()) continue;
        try {
            const result = await call(line);
            console.log(typeof result === 'string' ? result : result == null ? 'null' : JSON.stringify(result));
        } catch (error) {
            console.log('Error: ' + (error && error.message || error));
        }
    }
})();
