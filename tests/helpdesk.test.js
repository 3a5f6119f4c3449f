// End-to-end tests of the ticket desk: headless Chromium against the app that scripts/start.sh started
// on the seeded database (scripts/test.sh starts it afresh). The tests run in order and share that database.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { execFileSync } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { chromium } = require('playwright-core');

const base = 'http://127.0.0.1:8080';
const uploads = path.join(__dirname, '..', 'src', 'Uploads', 'TicketFiles');
let browser;

before(async () => {
    browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
            '--disable-component-update', '--disable-sync']
    });
});
after(() => browser.close());

// A new browser context (its own cookies) that signs in on the form that the url leads to.
async function signIn(user, password, url = '/Tickets/Dashboard') {
    const page = await browser.newPage();
    await page.goto(base + url);
    await page.fill('#user_id', user);
    await page.fill('#password', password);
    await Promise.all([page.waitForNavigation(), page.click('button[type=submit]')]);
    return page;
}

async function openTicket(ticketid, user = 'alice', password = 'alice123') {
    const page = await signIn(user, password, '/Ticketsmloyal/brimetecViewTicket?ticketid=' + ticketid);
    await page.waitForSelector('.thread_block');
    await page.waitForFunction(() => CKEDITOR.instances.txtDescription && CKEDITOR.instances.txtDescription.status == 'ready');
    return page;
}

test('sign-in: a wrong password is refused, a right one lands on the ticket list, whose rows open their ticket', async () => {
    const refused = await signIn('alice', 'wrong');
    assert.match(await refused.textContent('form'), /Invalid user id or password/);
    await refused.context().close();

    const page = await signIn('alice', 'alice123');
    assert.match(page.url(), /\/Tickets\/Dashboard$/);
    await Promise.all([page.waitForNavigation(), page.click('a:text("#2")')]);
    assert.match(page.url(), /brimetecViewTicket\?ticketid=2$/);
    await page.waitForSelector('.ticket_no:text("Ticket : #2")');
    // the back button goes to the list again
    await Promise.all([page.waitForNavigation(), page.click('.ticket_backbtn')]);
    assert.match(page.url(), /\/Tickets\/Dashboard$/);
    await page.context().close();
});

test('ticket page: header, CCs, brand, public thread with the own comment highlighted, the reply form\'s lists', async () => {
    const page = await openTicket(1);
    assert.strictEqual(await page.textContent('.ticket_no'), 'Ticket : #1');
    assert.strictEqual(await page.textContent('.ticket_name'), 'Refund not received');
    assert.strictEqual(await page.textContent('.ticket_info'), '01 Dec 2026 09:30John Doejohn@example.com');
    assert.deepStrictEqual(await page.$$eval('.bootstrap-tagsinput .tag', tags => tags.map(t => t.textContent)),
        ['mary@example.com', 'ops@example.org']);
    assert.strictEqual(await page.inputValue('#ddlbrand'), '1');
    assert.strictEqual(await page.isDisabled('#ddlbrand'), false);
    const thread = await page.textContent('#divData');
    assert.match(thread, /I returned my order/);
    assert.match(thread, /we are checking it/);
    assert.doesNotMatch(thread, /Internal: the refund batch failed/);
    assert.match(await page.textContent('.highlight_curr'), /Alice Adams \(alice\)/);
    assert.deepStrictEqual(await page.$$eval('#ddlassignee optgroup', groups => groups.map(g => g.label + ':' + g.children.length)),
        ['Billing:2', 'Support:2']);
    assert.deepStrictEqual(await page.$$eval('#ddlpriority option', options => options.map(o => o.textContent)),
        ['-- Select --', 'Low', 'Normal', 'High']);
    assert.strictEqual(await page.$$eval('#ddlworkedby option', options => options.length), 5);
    assert.match(await page.textContent('.dropdown-menu'), /alice/i);
    assert.match(await page.textContent('.dropup .sticket'), /Submit as\s+Open/);
    assert.deepStrictEqual(await page.$$eval('.dropup li .sticket', links => links.map(a => a.textContent)),
        ['Submit as  Pending', 'Submit as  Resolved', 'Submit as  Closed']);
    await page.context().close();

    const notFromMail = await openTicket(2);
    assert.strictEqual(await notFromMail.isDisabled('#ddlbrand'), true);
    await notFromMail.context().close();
});

test('a wrong CC address is refused and not added', async () => {
    const page = await openTicket(1);
    await page.fill('.bootstrap-tagsinput input', 'not-an-address');
    await page.keyboard.press('Enter');
    assert.strictEqual(await page.textContent('#spntxtccs'), 'wrong email id: not-an-address');
    assert.strictEqual(await page.inputValue('#txtccs'), 'mary@example.com,ops@example.org');
    await page.context().close();
});

test('Logout from the menu ends the session: the ticket page then asks to sign in', async () => {
    const page = await openTicket(1);
    await page.click('#navbarDropdownMenuLink');
    await Promise.all([page.waitForNavigation(), page.click('a.dropdown-item:text("Logout")')]);
    assert.ok(await page.isVisible('#password'));
    await page.goto(base + '/Ticketsmloyal/brimetecViewTicket?ticketid=1');
    assert.ok(await page.isVisible('#password'));
    assert.match(page.url(), /returnUrl=%2FTicketsmloyal%2FbrimetecViewTicket%3Fticketid%3D1$/);
    await page.context().close();
});

// Chooses files on the page's file input and waits until the page has each one's fileuniqueid from Tickets/Upload.
async function attach(page, files) {
    await page.setInputFiles('input[type=file]', files);
    await page.waitForFunction(count => addfileList.length == count && addfileList.every(f => f.fileuniqueid), files.length);
    return page.evaluate(() => addfileList.map(f => ({ filename: f.filename, fileuniqueid: f.fileuniqueid })));
}

test('attach files: both chosen files upload and are listed, and one is removed with its delete icon', async () => {
    const page = await openTicket(2);
    const files = [{ name: 'first.txt', mimeType: 'text/plain', buffer: Buffer.from('first file') },
        { name: 'second file.csv', mimeType: 'text/csv', buffer: Buffer.from('a,b\n1,2\n') }];
    const attached = await attach(page, files);
    assert.deepStrictEqual(attached.map(f => f.filename), ['first.txt', 'second file.csv']);
    for (const [i, file] of attached.entries()) {
        assert.match(file.fileuniqueid, /^[0-9a-f]{32}$/);
        assert.deepStrictEqual(fs.readFileSync(path.join(uploads, file.fileuniqueid + '$@$' + file.filename)), files[i].buffer);
    }
    assert.match(await page.textContent('#divattachment'), /first\.txt[\s\S]*second file\.csv/);

    await page.$eval('#divattachment i[imgname="first.txt"]', icon => icon.click());
    const listed = await page.textContent('#divattachment');
    assert.match(listed, /second file/);
    assert.doesNotMatch(listed, /first/);
    await page.context().close();
});

test('attach files: a refused type gets the alert and a choice over 25 MB the message, and neither uploads', async () => {
    const page = await openTicket(2);
    const uploadsSent = [];
    page.on('request', request => request.url().includes('/Tickets/Upload') && uploadsSent.push(request.url()));
    const alerts = [];
    page.on('dialog', dialog => { alerts.push(dialog.message()); dialog.accept(); });

    await page.setInputFiles('input[type=file]', { name: 'tool.exe', mimeType: 'application/octet-stream', buffer: Buffer.from('MZ') });
    assert.deepStrictEqual(alerts, ['File type/extension not allowed!.Please make a zip/rar then upload it.']);

    const big = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'helpdesk-')), 'big.zip');
    fs.writeFileSync(big, '');
    fs.truncateSync(big, 25 * 1024 * 1024 + 1);
    await page.setInputFiles('input[type=file]', big);
    assert.strictEqual(await page.textContent('#spndescerror'), 'Maximum file size allowed 25 MB ! ');
    assert.ok(await page.isVisible('#spndescerror'));
    await page.waitForTimeout(500);
    assert.deepStrictEqual(uploadsSent, []);

    // Tickets/Upload itself refuses what the page refuses
    const stored = fs.readdirSync(uploads);
    const refused = await page.evaluate(() => {
        const form = new FormData();
        form.append('notes.aspx', new Blob(['notes']), 'notes.aspx');
        return fetch('/Tickets/Upload', { method: 'POST', body: form }).then(r => r.json());
    });
    assert.deepStrictEqual(refused, { ErrorMessage: 'File type/extension not allowed!' });
    assert.deepStrictEqual(fs.readdirSync(uploads), stored);
    fs.rmSync(path.dirname(big), { recursive: true });
    await page.context().close();
});

// Lists ticket 1's comments through the app, as the page loads them.
async function comments(page) {
    return page.evaluate(() => fetch('/Ticketsmloyal/ViewTicketDetail?ticketid=1').then(r => r.json()).then(data => data[1]));
}

test('reply: Submit needs an assignee, and a session that has ended is told and adds nothing', async () => {
    const page = await openTicket(1);
    const before = (await comments(page)).length;
    await page.evaluate(() => $('#ddlassignee').val('0').trigger('change'));
    await page.click('.dropup .sticket');
    assert.strictEqual(await page.textContent('#spnddlassignee'), 'Please select assignee');

    await page.evaluate(() => $('#ddlassignee').val('bob').trigger('change'));
    await page.context().clearCookies();
    const alert = new Promise(resolve => page.once('dialog', dialog => { resolve(dialog.message()); dialog.accept(); }));
    await page.click('.dropup .sticket');
    assert.strictEqual(await alert, 'Your session has expired, please sign in again.');
    await page.context().close();
    const again = await openTicket(1);
    assert.strictEqual((await comments(again)).length, before);
    await again.context().close();
});

test('reply: stored with its file, status, assignee and CCs, mailed with the public thread, and its file downloads', async () => {
    const page = await openTicket(1);
    await page.click('#ddlassignee + .select2 .select2-selection');
    await page.click('.select2-results__option:text("Carol Clark")');
    await page.fill('.bootstrap-tagsinput input', 'extra@example.com');
    await page.keyboard.press('Enter');
    await page.frameLocator('iframe.cke_wysiwyg_frame').locator('body').click();
    await page.keyboard.type('The refund was sent again today.');
    const [file] = await attach(page, [{ name: 'receipt.pdf', mimeType: 'application/pdf', buffer: Buffer.from('%PDF-1.4 receipt') }]);
    await page.click('.dropup .dropdown-toggle');
    await Promise.all([page.waitForURL(/Dashboard/), page.click('.dropup li .sticket:has-text("Pending")')]);
    assert.strictEqual(decodeURIComponent(page.url()), base + '/Tickets/Dashboard?ticketno=O$1');
    const row = await page.textContent('tr.table-success');
    assert.match(row, /#1[\s\S]*Pending[\s\S]*Carol Clark/);

    await Promise.all([page.waitForNavigation(), page.click('tr.table-success a')]);
    await page.waitForSelector('.thread_block');
    const reply = page.locator('.highlight_curr', { hasText: 'The refund was sent again today.' });
    const link = reply.locator('a[download="receipt.pdf"]');
    assert.strictEqual(await link.getAttribute('href'), '/Uploads/TicketFiles/' + file.fileuniqueid + '$@$receipt.pdf');
    const [download] = await Promise.all([page.waitForEvent('download'), link.click()]);
    assert.strictEqual(fs.readFileSync(await download.path(), 'utf8'), '%PDF-1.4 receipt');
    assert.strictEqual(await page.inputValue('#txtccs'), 'mary@example.com,ops@example.org,extra@example.com');
    await page.context().close();

    const mails = fs.readFileSync(path.join(__dirname, '..', '.run', 'mail.log'), 'utf8').split('MESSAGE FOLLOWS');
    const mail = mails.filter(m => m.includes('The refund was sent again today.'));
    assert.strictEqual(mail.length, 1);
    assert.match(mail[0], /^To: john@example\.com$/m);
    assert.match(mail[0], /^Cc: mary@example\.com, ops@example\.org, extra@example\.com$/m);
    assert.match(mail[0], /^Subject: Refund not received$/m);
    assert.match(mail[0], /The refund was sent again today\.[\s\S]*John Doe[\s\S]*we are checking it with the payments team/);
    assert.doesNotMatch(mail[0], /Internal: the refund batch failed/);
    assert.match(mail[0], /filename=receipt\.pdf\s+JVBERi0xLjQgcmVjZWlwdA==/);
});

test('Pagination from the menu: 0 is refused, 1 row a page shows one ticket and a link to the next', async () => {
    const page = await openTicket(1, 'carol', 'carol123');
    await page.click('#navbarDropdownMenuLink');
    await Promise.all([page.waitForNavigation(), page.click('a.dropdown-item:text("Pagination")')]);
    assert.strictEqual(await page.inputValue('#pagesize'), '10');
    await page.fill('#pagesize', '0');
    await Promise.all([page.waitForNavigation(), page.click('button[type=submit]')]);
    assert.match(await page.textContent('form'), /Rows per page must be a whole number of 1 or more\./);

    await page.fill('#pagesize', '1');
    await Promise.all([page.waitForNavigation(), page.click('button[type=submit]')]);
    assert.match(page.url(), /\/Tickets\/Dashboard$/);
    assert.deepStrictEqual(await page.$$eval('tbody tr a', links => links.map(a => a.textContent)), ['#2']);
    await Promise.all([page.waitForNavigation(), page.click('a:text("Next")')]);
    assert.deepStrictEqual(await page.$$eval('tbody tr a', links => links.map(a => a.textContent)), ['#1']);
    assert.strictEqual(await page.isVisible('a:text("Next")'), false);
    assert.ok(await page.isVisible('a:text("Previous")'));
    await page.context().close();
});

test('Change Password: wrong current, empty or unconfirmed new ones are refused; a change takes over the sign-in', async () => {
    const page = await openTicket(1, 'dave', 'dave123');
    await page.click('#navbarDropdownMenuLink');
    await Promise.all([page.waitForNavigation(), page.click('a.dropdown-item:text("Change Password")')]);
    const change = async (current, newpassword, confirm) => {
        await page.fill('#current', current);
        await page.fill('#newpassword', newpassword);
        await page.fill('#confirm', confirm);
        await Promise.all([page.waitForNavigation(), page.click('button[type=submit]')]);
        return page.textContent('.message');
    };
    assert.strictEqual(await change('wrong', 'alice123', 'alice123'), 'The current password is wrong.');
    assert.strictEqual(await change('dave123', '', ''), 'The new password is empty.');
    assert.strictEqual(await change('dave123', 'alice123', 'dave789'), 'The new password and its confirmation differ.');
    assert.strictEqual(await change('dave123', 'alice123', 'alice123'), 'Your password has been changed.');
    // a salt of its own: Dave's password, now the same as Alice's, is stored unlike hers
    const stored = execFileSync('mysql', ['-h127.0.0.1', '-uhelpdesk', '-phelpdesk', 'helpdesk', '-N', '-e',
        "SELECT password_hash FROM users WHERE user_id IN ('alice', 'dave')"]).toString().trim().split('\n');
    assert.strictEqual(new Set(stored).size, 2);
    await Promise.all([page.waitForNavigation(), page.click('a:text("Logout")')]);
    await page.context().close();

    const old = await signIn('dave', 'dave123');
    assert.match(await old.textContent('form'), /Invalid user id or password/);
    await old.context().close();
    const changed = await signIn('dave', 'alice123');
    assert.match(changed.url(), /\/Tickets\/Dashboard$/);
    await changed.context().close();
});
