// Opens a Central Administration web part page in headless Chromium and prints, as JSON, what its
// AngularJS app shows after the clicks of that page's check. Under Mono the page-head control adds
// no script (Mono's System.Web has no WebPartManager), so the script tags it lists for the page's
// web part are added here, in its order. Usage: node tests/browser.js <page url> <page name>
const { chromium } = require('playwright-core');

const ver = '?ver=1.0.0.0';
const base = ['/_layouts/rau/jquery-1.9.1.min.js', '/_layouts/rau/rau.js' + ver, '/_layouts/rauRibbon.js' + ver];
const ajs = '/_layouts/rauMVC/ajs/';
const scripts = {
    lfsaudituandg: [ajs + 'angular.min.js', ajs + 'ui-bootstrap-pagination-tpls-0.10.0.min.js', ajs + 'angular-ui-bootstrap-modal.min.js',
        '/_layouts/raumvc/usersandgroups/c/usersAndGroups-controller.js'],
    lfslicensing: [ajs + 'angular.min.js', ajs + 'ui-bootstrap-pagination-tpls-0.10.0.min.js', ajs + 'angular-ui-bootstrap-modal.js',
        '/_layouts/raumvc/licensing/c/licensing-controller.min.js'],
    lfsreaders: [ajs + 'angular.min.js', ajs + 'unique.js', ajs + 'ui-bootstrap-pagination-tpls-0.10.0.min.js', '/_layouts/rau/nhpup_1.1.js',
        '/_layouts/raumvc/activenotifications/app/active-notifications-application.js',
        '/_layouts/raumvc/activenotifications/d/activeNotificationsDirective.js', '/_layouts/raumvc/activenotifications/d/dropdownFilterDirective.js'],
    lfsowners: [ajs + 'angular.min.js', ajs + 'ui-bootstrap-pagination-tpls-0.10.0.min.js', ajs + 'angular-ui-bootstrap-modal.min.js',
        '/_layouts/raumvc/ajs/d/googlechart.js', '/_layouts/raumvc/notificationssummary/m/documentid-model.js',
        '/_layouts/raumvc/notificationssummary/c/questionnaire-controller.js', '/_layouts/raumvc/notificationssummary/c/document-summary-controller.js',
        '/_layouts/raumvc/notificationssummary/c/document-chart-controller.js']
};

const texts = (page, selector) => page.$$eval(selector, l => l.map(e => e.innerText.trim().replace(/\s+/g, ' ')));
const rows = async (page, selector) => {
    await page.waitForFunction(s => document.querySelectorAll(s).length > 0, selector + ' tbody tr', { timeout: 60000 });
    return texts(page, selector + ' tbody tr');
};

const checks = {
    // The groups, then the members and dates of the first in its dialog.
    lfsaudituandg: async page => {
        await page.waitForSelector('#uandgApp li', { timeout: 60000 });
        const groups = await texts(page, '#uandgApp li h4');
        await page.click('#uandgApp li >> nth=0');
        return { groups, members: await rows(page, '#modalContainer'), dates: await texts(page, '#modalContainer .modal-body > div') };
    },
    // The licence state: the activation form, and Activate refused while the values are too short.
    lfslicensing: async page => {
        await page.waitForSelector('#licensingApp textarea', { state: 'visible', timeout: 60000 });
        await page.fill('input[name=newPIDGuid]', 'short');
        return { shown: (await page.innerText('#licensingApp')).replace(/\s+/g, ' '), activateDisabled: await page.isDisabled('button:has-text("Activate Licence")') };
    },
    // The first page of notifications and, after the pager's "2", the second.
    lfsreaders: async page => {
        const first = await rows(page, '#activeNotificationsApp table');
        await page.click('#activeNotificationsApp ul.pagination a:text-is("2")');
        await page.waitForFunction(f => JSON.stringify([...document.querySelectorAll('#activeNotificationsApp tbody tr')]
            .map(e => e.innerText.trim().replace(/\s+/g, ' '))) !== f, JSON.stringify(first), { timeout: 60000 });
        return { first, second: await texts(page, '#activeNotificationsApp tbody tr') };
    },
    // The completed documents, then the recipients of the first in its dialog.
    lfsowners: async page => {
        const documents = await rows(page, '#documentsTable');
        await page.click('#documentsTable tbody tr >> nth=0');
        return { documents, recipients: await rows(page, '#recipientsTable') };
    }
};

(async () => {
    const [url, name] = process.argv.slice(2);
    const browser = await chromium.launch({ executablePath: process.env.CHROMIUM || '/usr/bin/chromium', args: ['--headless', '--no-sandbox',
        '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'] });
    const page = await browser.newPage();
    const errors = [];
    page.on('pageerror', e => errors.push(e.message));
    page.on('dialog', d => d.dismiss());
    await page.route(u => u.href === url, async route => {
        const response = await route.fetch();
        const tags = base.concat(scripts[name]).map(s => '<script type="text/javascript" src="' + s + '"></script>').join('');
        await route.fulfill({ response, body: (await response.text()).replace('</head>', tags + '</head>') });
    });
    await page.goto(url, { waitUntil: 'load', timeout: 120000 });
    const result = await checks[name](page);
    result.errors = errors;
    console.log(JSON.stringify(result));
    await browser.close();
})().catch(e => { console.log(JSON.stringify({ failed: e.message })); process.exit(1); });
