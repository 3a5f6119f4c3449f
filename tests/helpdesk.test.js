// End-to-end tests of the ticket desk: headless Chromium against the app that scripts/start.sh started
// on the seeded database (scripts/test.sh starts it afresh). The tests run in order and share that database.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { chromium } = require('playwright-core');

const base = 'http://127.0.0.1:8080';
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
