const path = require('path');
const readline = require('readline');
const edge = require('edge-js');

const invoke = edge.func({
  assemblyFile: path.join(__dirname, '../src/bin/Debug/net48/ViGEmControl.dll'),
  typeName: 'ViGEmControl.Startup',
  methodName: 'Invoke'
});
const update = invoke(null, true);

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  try {
    update(JSON.parse(line), true);
  } catch (err) {
    console.error(err);
  }
});
