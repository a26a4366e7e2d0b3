// Copies the front-end libraries that index.html and the modules under wwwroot/js use into wwwroot/lib.
const fs = require('fs');
const path = require('path');
const copies = {
  'bootstrap/dist/css/bootstrap.min.css': 'bootstrap/bootstrap.min.css',
  'bootstrap/dist/js/bootstrap.bundle.min.js': 'bootstrap/bootstrap.bundle.min.js',
  'jquery/dist/jquery.min.js': 'jquery/jquery.min.js',
  'pdfjs-dist/build/pdf.min.mjs': 'pdfjs/pdf.min.mjs',
  'pdfjs-dist/build/pdf.worker.min.mjs': 'pdfjs/pdf.worker.min.mjs',
  '@editorjs/editorjs/dist/editorjs.umd.js': 'editorjs/editorjs.umd.js',
  '@editorjs/header/dist/header.umd.js': 'editorjs/header.umd.js',
  '@editorjs/list/dist/editorjs-list.umd.js': 'editorjs/list.umd.js',
  '@editorjs/image/dist/image.umd.js': 'editorjs/image.umd.js',
  '@editorjs/table/dist/table.umd.js': 'editorjs/table.umd.js',
  'marked/lib/marked.umd.js': 'marked/marked.umd.js',
  '@fortawesome/fontawesome-free/css/all.min.css': 'fontawesome/css/all.min.css',
  '@fortawesome/fontawesome-free/webfonts': 'fontawesome/webfonts',
  'bootstrap-icons/font/bootstrap-icons.min.css': 'bootstrap-icons/bootstrap-icons.min.css',
  'bootstrap-icons/font/fonts': 'bootstrap-icons/fonts'
};
for (const [from, to] of Object.entries(copies)) {
  fs.cpSync(path.join(__dirname, 'node_modules', from), path.join(__dirname, 'wwwroot', 'lib', to), { recursive: true });
}
