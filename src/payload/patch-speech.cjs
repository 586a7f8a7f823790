// HUSH install step: tells the panel's speech processing and auto-subtitles (added by the 0.2.3
// update) which FFmpeg and FFprobe to run, by writing their paths into PANEL/speech-tools.json.
// Usage: node patch-speech.cjs PANEL FFMPEG FFPROBE
'use strict';
const fs = require('fs');
const path = require('path');

const [panel, ffmpeg, ffprobe] = process.argv.slice(2);
if (!panel || !ffmpeg || !ffprobe) {
  console.error('Использование: node patch-speech.cjs PANEL FFMPEG FFPROBE');
  process.exit(2);
}
fs.writeFileSync(path.join(panel, 'speech-tools.json'), JSON.stringify({ ffmpeg, ffprobe }, null, 2));
