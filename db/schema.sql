-- The ticket desk's tables and the seed data that a new user can try at once.
CREATE TABLE users (
    user_id VARCHAR(50) PRIMARY KEY,
    user_name VARCHAR(100) NOT NULL,
    team VARCHAR(50) NOT NULL,
    password_hash VARCHAR(100) NOT NULL,
    page_size INT NOT NULL DEFAULT 10
);
CREATE TABLE priorities (priority_id INT PRIMARY KEY, priority_name VARCHAR(50) NOT NULL);
CREATE TABLE brands (brand_id INT PRIMARY KEY, brand_name VARCHAR(100) NOT NULL);
-- status_id gives the order of the page's "Submit as" buttons
CREATE TABLE statuses (status_id INT PRIMARY KEY, status_name VARCHAR(50) NOT NULL);
CREATE TABLE tickets (
    ticket_id INT AUTO_INCREMENT PRIMARY KEY,
    subject VARCHAR(255) NOT NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    generated_by VARCHAR(255) NOT NULL,
    generated_by_name VARCHAR(100) NOT NULL,
    ccs TEXT NOT NULL,
    brand_id INT REFERENCES brands (brand_id),
    isSupportEmail TINYINT NOT NULL DEFAULT 0,
    status_id INT NOT NULL REFERENCES statuses (status_id),
    assignee VARCHAR(50) REFERENCES users (user_id),
    priority_id INT REFERENCES priorities (priority_id)
);
CREATE TABLE ticket_comments (
    row_id INT AUTO_INCREMENT PRIMARY KEY,
    ticket_id INT NOT NULL REFERENCES tickets (ticket_id),
    user_id VARCHAR(255) NOT NULL,
    user_name VARCHAR(100) NOT NULL,
    comment MEDIUMTEXT NOT NULL,
    is_internalreply TINYINT NOT NULL DEFAULT 0,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE ticket_files (
    ticket_id INT NOT NULL REFERENCES tickets (ticket_id),
    reference_id INT NOT NULL REFERENCES ticket_comments (row_id),
    file_name VARCHAR(255) NOT NULL,
    fileuniqueid CHAR(32) NOT NULL
);

-- passwords alice123, bob123, carol123 and dave123, stored as HomeController stores them
INSERT INTO users (user_id, user_name, team, password_hash) VALUES
    ('alice', 'Alice Adams', 'Support', 'sSsS1J8s+7e4OQLHkUo6Rg==:9IubJb097Jxxq/j/J93ePL+2eQLSVLrXM979/ysBVMo='),
    ('bob', 'Bob Brown', 'Support', 'Gcy4qQxfgthAGKNlCUNsbA==:PR2goWvpa5dSCmtQDJ6AROIkxAe6051MiEqAWNn2/Fs='),
    ('carol', 'Carol Clark', 'Billing', 'w21b+x+rneUour7R2wRPPA==:JZV8E+x5fP1vmzUpLDoRNxf2nOezuhwddd1g5bGmczs='),
    ('dave', 'Dave Davis', 'Billing', 'JIhFfDEPWiEU/XLlD/5gQA==:dIyIYBgrFsC9GXN3CQdGP0s0PNut7hPYx7lt7EqRUHo=');
INSERT INTO priorities VALUES (1, 'Low'), (2, 'Normal'), (3, 'High');
INSERT INTO brands VALUES (1, 'Store'), (2, 'Wallet');
INSERT INTO statuses VALUES (1, 'Open'), (2, 'Pending'), (3, 'Resolved'), (4, 'Closed');
INSERT INTO tickets (ticket_id, subject, created, generated_by, generated_by_name, ccs, brand_id, isSupportEmail, status_id, assignee, priority_id) VALUES
    (1, 'Refund not received', '2026-12-01 09:30', 'john@example.com', 'John Doe', 'mary@example.com,ops@example.org', 1, 1, 1, 'alice', 2),
    (2, 'Cannot add money to wallet', '2026-12-02 14:05', 'jane@example.net', 'Jane Roe', '', 2, 0, 1, NULL, 1);
INSERT INTO ticket_comments (ticket_id, user_id, user_name, comment, is_internalreply, created) VALUES
    (1, 'john@example.com', 'John Doe', '<p>I returned my order a week ago and the refund has not arrived.</p>', 0, '2026-12-01 09:30'),
    (1, 'alice', 'Alice Adams', '<p>Sorry for the wait, we are checking it with the payments team.</p>', 0, '2026-12-01 11:00'),
    (1, 'bob', 'Bob Brown', '<p>Internal: the refund batch failed on 30 Nov.</p>', 1, '2026-12-01 11:20'),
    (2, 'jane@example.net', 'Jane Roe', '<p>My card is refused when I add money.</p>', 0, '2026-12-02 14:05');
