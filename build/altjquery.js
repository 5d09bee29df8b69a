// Build step shared by MeltaBex and CalleLia.TabsList: jQuery from the npm package `jquery`, held by
// the global AltjQuery (jQuery.noConflict(true)), and jQuery UI from `jquery-ui` bound to AltjQuery.
// Usage: node altjquery.js <output folder> <prefix>  (writes <prefix>.Altjquery.min.js and <prefix>.Altjquery-ui.min.js)
const fs = require("fs");
const path = require("path");
const [out, prefix] = process.argv.slice(2);
const modules = path.join(__dirname, "..", "node_modules");
const read = (file) => fs.readFileSync(path.join(modules, file), "utf8");
fs.mkdirSync(out, { recursive: true });
fs.writeFileSync(path.join(out, prefix + ".Altjquery.min.js"),
  read("jquery/dist/jquery.min.js") + "\nwindow.AltjQuery = jQuery.noConflict(true);\n");
fs.writeFileSync(path.join(out, prefix + ".Altjquery-ui.min.js"),
  "(function (jQuery) {\n" + read("jquery-ui/dist/jquery-ui.min.js") + "\n})(AltjQuery);\n");
