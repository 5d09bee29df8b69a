// The parts' client behaviour in headless Chromium, on the host's page: the MeltaBex accordion
// (AccordionList.js) with each of its settings, and the TabsList tabs (jQuery UI).
const { test, before, after } = require("node:test");
const assert = require("node:assert");
const { spawn } = require("node:child_process");
const fs = require("node:fs");
const os = require("node:os");
const path = require("node:path");
const { chromium } = require("playwright-core");

const root = path.join(__dirname, "..");
const port = 18900 + (process.pid % 90);
let host, browser, page;

// One MeltaBex part per setting, beside the example page's parts.
const accordions = {
  MeltaBex1: [],
  MeltaBex2: [["AllCollapsed", "True"]],
  MeltaBex3: [["AlwaysOpen", "True"]],
  MeltaBex4: [["IsCollapsible", "True"]],
  MeltaBex5: [["InitalOpen", "2"]],
  MeltaBex6: [["SwitchIndependent", "True"]],
};

before(async () => {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), "webparthost-"));
  const example = fs.readFileSync(path.join(root, "stubs/WebPartHost/example/page.xml"), "utf8");
  const meltaBex = example.match(/  <part type="MeltaBex[\s\S]*?<\/part>\n/)[0];
  const parts = Object.entries(accordions).slice(1).map(([id, settings]) =>
    meltaBex.replace('id="MeltaBex1"', `id="${id}"`).replace("</part>",
      settings.map(([name, value]) => `  <property name="${name}">${value}</property>\n  `).join("") + "</part>"));
  fs.writeFileSync(path.join(dir, "page.xml"), example.replace("</page>", parts.join("") + "</page>"));
  fs.copyFileSync(path.join(root, "stubs/WebPartHost/example/farm.xml"), path.join(dir, "farm.xml"));
  host = spawn("mono", [path.join(root, "out/host/bin/WebPartHost.exe"), "--port", port, "--farm", path.join(dir, "farm.xml"), "--page", path.join(dir, "page.xml")]);
  await new Promise((resolve) => host.stdout.once("data", resolve));
  browser = await chromium.launch({ executablePath: "/usr/bin/chromium", args: ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync"] });
  page = await browser.newPage();
  await page.goto(`http://127.0.0.1:${port}/?user=contoso%5Calice`);
});

after(async () => {
  await browser?.close();
  host?.kill();
});

// Which of the three sections (Build, Design, Test) are showing.
const open = (part) => page.evaluate((id) => [0, 1, 2].map((i) => document.getElementById(`${id}_Acc_UL${i}`).offsetParent !== null), part);
// A header's javascript: link runs after the click returns: give it time.
const click = async (part, index) => {
  await page.click(`#${part}_Acc_group${index} > a`);
  await page.waitForTimeout(300);
};

test("accordion: section 0 open, a click opens another and closes the first, a second click leaves it open", async () => {
  assert.deepStrictEqual(await open("MeltaBex1"), [true, false, false]);
  await click("MeltaBex1", 1);
  assert.deepStrictEqual(await open("MeltaBex1"), [false, true, false]);
  await click("MeltaBex1", 1);
  assert.deepStrictEqual(await open("MeltaBex1"), [false, true, false]);
});

test("accordion settings: all collapsed, always open, collapsible, start with Nth, switch independent", async () => {
  assert.deepStrictEqual(await open("MeltaBex2"), [false, false, false]);
  assert.deepStrictEqual(await open("MeltaBex3"), [true, true, true]);
  await click("MeltaBex3", 0);
  assert.deepStrictEqual(await open("MeltaBex3"), [true, true, true]);
  await click("MeltaBex4", 0);
  assert.deepStrictEqual(await open("MeltaBex4"), [false, false, false]);
  assert.deepStrictEqual(await open("MeltaBex5"), [false, false, true]);
  await click("MeltaBex6", 2);
  assert.deepStrictEqual(await open("MeltaBex6"), [true, false, true]);
  await click("MeltaBex6", 0);
  assert.deepStrictEqual(await open("MeltaBex6"), [false, false, true]);
});

test("tabs: jQuery UI's theme, the first group's panel showing, a click shows another; jQuery once", async () => {
  const showing = () => page.evaluate(() => [0, 1, 2].map((i) => document.getElementById(`TabsList1_Tabs_${i}`).offsetParent !== null));
  assert.strictEqual(await page.evaluate(() => getComputedStyle(document.querySelector("#TabsList1_Tabs .ui-tabs-nav")).borderStyle), "solid");
  assert.deepStrictEqual(await showing(), [true, false, false]);
  await page.click('a[href="#TabsList1_Tabs_1"]');
  await page.waitForTimeout(300);
  assert.deepStrictEqual(await showing(), [false, true, false]);
  const scripts = await page.evaluate(() => [...document.scripts].map((s) => s.src).filter((s) => s.includes("WebResource")));
  assert.strictEqual(scripts.length, 3);
  assert.strictEqual(await page.evaluate(() => typeof jQuery + " " + typeof AltjQuery.ui.tabs), "undefined function");
});
