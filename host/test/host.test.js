const test = require('node:test');
const assert = require('node:assert');
const { spawnSync } = require('node:child_process');
const fs = require('node:fs');
const path = require('node:path');

// Runs host/index.js as the README starts it, writing the given lines to its standard input.
function run(...inputs) {
  const result = spawnSync(process.execPath, [path.join(__dirname, '../index.js')], {
    input: inputs.map((i) => JSON.stringify(i) + '\n').join(''),
    env: { ...process.env, LD_PRELOAD: 'libmono-2.0.so libmonosgen-2.0.so libstdc++.so.6' },
    encoding: 'utf8'
  });
  return { reports: result.stdout.split('\n').filter((l) => l.startsWith('report')), ...result };
}

test('job 1: the host connects the pad', () => {
  const { stdout, status } = run();
  assert.strictEqual(status, 0);
  assert.match(stdout, /connected Xbox 360 pad/);
});

test('job 2: each update sends one report, scaled from the input', () => {
  const { reports } = run(
    { buttons: [1, 0, 0, 1], triggers: [0.5, 0], axes: [0, 0.5, -1, 1] },
    { buttons: [2, 1, 0, 1], triggers: [1, 0.25], axes: [-0.5, -1, 1, 0] });
  assert.deepStrictEqual(reports, [
    'report A Y LeftThumbX=0 LeftThumbY=-16384 RightThumbX=-32767 RightThumbY=-32767 LeftTrigger=128 RightTrigger=0',
    'report B Y LeftThumbX=-16383 LeftThumbY=32767 RightThumbX=32767 RightThumbY=0 LeftTrigger=255 RightTrigger=64']);
});

test('job 2: a bad button sends nothing, a bad axis still sends the buttons', () => {
  const { reports, stdout, stderr } = run(
    { buttons: [true, 0, 0, 0], triggers: [0, 0], axes: [0, 0, 0, 0] },
    { buttons: [0, 0, 1, 0], triggers: [0, 0], axes: ['abc', 0, 0, 0] });
  assert.match(stderr, /InvalidCastException/);
  assert.match(stdout, /FormatException/);
  assert.deepStrictEqual(reports, [
    'report X LeftThumbX=0 LeftThumbY=0 RightThumbX=0 RightThumbY=0 LeftTrigger=0 RightTrigger=0']);
});

test('job 3: ViGEmControl.dll carries the ViGEm client inside itself', () => {
  const files = fs.readdirSync(path.join(__dirname, '../../src/bin/Debug/net48'));
  assert.ok(files.includes('ViGEmControl.dll'));
  assert.ok(!files.includes('Nefarius.ViGEmClient.dll'));
  const { stdout, reports } = run({ buttons: [0, 1, 0, 0], triggers: [0, 0], axes: [0, 0, 0, 0] });
  assert.match(stdout, /connected Xbox 360 pad/);
  assert.strictEqual(reports.length, 1);
});
