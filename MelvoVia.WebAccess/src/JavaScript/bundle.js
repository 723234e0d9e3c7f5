// Writes the DTB resource that MelvoVia.WebAccess.csproj embeds: Sizzle (npm package sizzle), then
// Compact/MelvoViaScript.js, so every window that gets DTB has Sizzle too. Sizzle runs with define
// and module hidden, so it sets window.Sizzle on AMD pages too. Usage: node bundle.js <output file>
var fs = require('fs');
var path = require('path');

var sizzle = fs.readFileSync(require.resolve('sizzle/dist/sizzle.min.js'), 'utf8');
var dtb = fs.readFileSync(path.join(__dirname, 'Compact', 'MelvoViaScript.js'), 'utf8');
fs.writeFileSync(process.argv[2], '(function (define, module) {\n' + sizzle + '\n})();\n' + dtb);
