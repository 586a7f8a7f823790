// HUSH install step: checks that every sound named in PANEL/library/catalog.json (an array of
// paths relative to PANEL/library) exists and that FFprobe finds an audio stream in it. Prints
// what fails and exits 1, else prints the count.
// Usage: node verify-library.cjs PANEL FFPROBE
'use strict';
const fs = require('fs');
const path = require('path');
const { spawnSync } = require('child_process');

const [panel, ffprobe] = process.argv.slice(2);
const library = path.join(panel, 'library');
const sounds = JSON.parse(fs.readFileSync(path.join(library, 'catalog.json'), 'utf8'));
const failed = sounds.filter(sound => {
  const file = path.join(library, sound);
  if (!fs.existsSync(file)) return true;
  const probe = spawnSync(ffprobe, ['-v', 'error', '-select_streams', 'a', '-show_entries', 'stream=codec_type', '-of', 'csv=p=0', file], { encoding: 'utf8' });
  return probe.status !== 0 || !probe.stdout.includes('audio');
});
for (const sound of failed) console.error('Звук не прошёл проверку: ' + sound);
if (failed.length > 0) process.exit(1);
console.log('Библиотека проверена: ' + sounds.length + ' звуков.');
